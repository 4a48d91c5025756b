/*
 * Mirrors a MySQL server model's host OS disk metrics into per-disk view objects and appends each
 * refresh's values to their history series. The constructor subscribes ServerDataRefreshed, a base
 * member, to the model's DataRefreshed event, and Dispose removes it again. RefreshData matches
 * each reported disk by name, updates the matching entry in place, and creates the entry and its
 * metrics holder the first time a name appears. Disks that stop being reported are kept with their
 * last values.
 */
using System;
using System.Linq;
using priteZaCommon.Model;
using priteZaCommon.Vm.Base;
using priteZaCommon.Vm.MySql;

namespace quateRo.ViewModel.MySql
{
    /// <summary>
    /// Disk view for a server's host OS: one DiskFileSystem per name and a history of its rates.
    /// </summary>
    public class MySqlDrivesVmDt : DrivesVmDtBase
    {
        public MySqlDrivesVmDt(MySqlServerVm parent, bool lazyLoadChildren) : base(parent, lazyLoadChildren)
        {
            ParentServerVm = parent;
            ControlTitle = parent.Name;
            parent.ServerModel.DataRefreshed += ServerDataRefreshed;
        }

        public MySqlServerVm ParentServerVm { get; private set; }

        public override void RefreshData()
        {
            var server = ParentServerVm.ServerModel;
            // Cleared on every call, so an earlier login error disappears once the host OS can be
            // reached; on a failed login nothing is updated and the previous disk values stay.
            ErrorMessagesText = "";
            if (!server.HostOsMetrics.CanLogin)
            {
                ErrorMessagesText = "Cannot log in to host OS. Please see server permissions.";
                return;
            }

            // One timestamp serves every disk and every series in this refresh, so their points
            // line up.
            var dt = DateTime.Now;
            foreach (var dfs in server.HostOsMetrics.DiskFileSystems)
            {
                // Disks are matched by Name; an existing view object is updated field by field
                // rather than replaced.
                var disk = DiskFileSystems.FirstOrDefault(x => x.Name == dfs.Name);
                if (disk == null)
                {
                    disk = new DiskFileSystem { Name = dfs.Name };
                    DiskFileSystems.Add(disk);
                }

                disk.ReadsSecMb = dfs.ReadsSecMb;
                disk.WritesSecMb = dfs.WritesSecMb;
                disk.AvgReadsSecMb = dfs.AvgReadsSecMb;
                disk.AvgWritesSecMb = dfs.AvgWritesSecMb;
                disk.WritesSec = dfs.WritesSec;
                disk.ReadsSec = dfs.ReadsSec;
                disk.AvgQueueLength = dfs.AvgQueueLength;
                disk.PcUtil = dfs.PcUtil;
                disk.ReadAwait = dfs.ReadAwait;
                disk.WriteAwait = dfs.WriteAwait;
                disk.UsedMb = dfs.UsedMb;
                disk.UsedPc = dfs.UsedPc;
                disk.MountedOn = dfs.MountedOn;

                // Each disk has at most one metrics holder, found by reference to its view object
                // and created with the model's data-point count, this refresh time and the refresh
                // interval.
                var m = ListDiskFileSystemMetrics.FirstOrDefault(x => x.DiskFileSystem == disk);
                if (m == null)
                {
                    m = new DiskFileSystemUIMetrics(disk, server.CollectionDataPoints, dt, server.RefreshIntervalSecs);
                    ListDiskFileSystemMetrics.Add(m);
                }

                // Every series gets one point per refresh, taken from the values just copied
                // above.
                priteZaCommon.Helper.AddValueToList(m.ListReadsSecMb, disk.ReadsSecMb, dt);
                priteZaCommon.Helper.AddValueToList(m.ListWritesSecMb, disk.WritesSecMb, dt);
                priteZaCommon.Helper.AddValueToList(m.ListAvgReadsSecMb, disk.AvgReadsSecMb, dt);
                priteZaCommon.Helper.AddValueToList(m.ListAvgWritesSecMb, disk.AvgWritesSecMb, dt);
                priteZaCommon.Helper.AddValueToList(m.ListWritesSec, disk.WritesSec, dt);
                priteZaCommon.Helper.AddValueToList(m.ListReadsSec, disk.ReadsSec, dt);
                priteZaCommon.Helper.AddValueToList(m.ListAvgQueueLength, disk.AvgQueueLength, dt);
                priteZaCommon.Helper.AddValueToList(m.ListPcUtil, disk.PcUtil, dt);
                priteZaCommon.Helper.AddValueToList(m.ListReadAwait, disk.ReadAwait, dt);
                priteZaCommon.Helper.AddValueToList(m.ListWriteAwait, disk.WriteAwait, dt);
            }
        }

        public override void Dispose()
        {
            // Unsubscribing stops the server model from keeping and calling this view after it is
            // disposed.
            ParentServerVm.ServerModel.DataRefreshed -= ServerDataRefreshed;
            base.Dispose();
        }
    }
}
