/*
 * Mirrors a server model's host OS disk file system metrics into UI collections and builds a
 * history series for each disk. The constructor subscribes to the model's DataRefreshed event.
 * RefreshData matches disks by name, creating entries for new ones and copying the current values
 * onto them. It then appends every value, stamped with one shared time, to that disk's metric
 * lists. Dispose unsubscribes, disposes and removes the children, and drops the server reference.
 */
using priteZaCommon.Model;
using priteZaCommon.Model.HostOs.Linux;
using priteZaCommon.Model.Pg;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Base;
using priteZaCommon.Vm.Pg;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace quateRo.ViewModel.Pg;

public class PgServerDrivesVmDt : DrivesVmDtBase
{
    public PgServerVm PgServerVM { get; set; }

    #region CTor

    public PgServerDrivesVmDt(PgServerVm parent, bool lazyLoadChildren) : base(parent, lazyLoadChildren)
    {
        PgServerVM = parent;
        ControlTitle = PgServerVM.Name;
        PgServerVM.ServerModel.DataRefreshed += ServerDataRefreshed;
    }

    #endregion

    public override void RefreshData()
    {
        // The error text is cleared first, so a successful refresh removes an earlier login
        // message.
        ErrorMessagesText = "";

        // When the host OS login fails, nothing below runs: existing disks and histories keep
        // their last values and gain no new points.
        if (!PgServerVM.ServerModel.HostOsMetrics.CanLogin)
        {
            ErrorMessagesText = "Cannot log in to host OS. Please see server permissions.";
            return;
        }

        // Disks are keyed by Name. Entries are only ever added or updated here, never removed when
        // a disk leaves the model.
        foreach (var dfs in PgServerVM.ServerModel.HostOsMetrics.DiskFileSystems)
        {
            if (DiskFileSystems.FirstOrDefault(x => x.Name == dfs.Name) == null)
            {
                // The new entry is added before its name is set, and the lookup just below then
                // finds it by that name.
                var d = new DiskFileSystem();
                DiskFileSystems.Add(d);
                d.Name = dfs.Name;
            }

            var disk = DiskFileSystems.FirstOrDefault(x => x.Name == dfs.Name);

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
        }

        // One timestamp is used for every point of this refresh, so all disks' series line up on
        // the same time axis.
        var dt = DateTime.Now;

        foreach (var dfs in DiskFileSystems)
        {
            // History holders are matched to disks by object reference. This works because
            // DiskFileSystems entries persist across refreshes and are only updated in place.
            var dfsm = ListDiskFileSystemMetrics.FirstOrDefault(x => x.DiskFileSystem == dfs);
            if (dfsm == null)
            {
                // A new holder is created from the model's CollectionDataPoints and
                // RefreshIntervalSecs together with the shared timestamp.
                dfsm = new DiskFileSystemUIMetrics(dfs, PgServerVM.ServerModel.CollectionDataPoints, dt,
                    PgServerVM.ServerModel.RefreshIntervalSecs);
                ListDiskFileSystemMetrics.Add(dfsm);
            }

            Helper.AddValueToList(dfsm.ListReadsSecMb, dfs.ReadsSecMb, dt);
            Helper.AddValueToList(dfsm.ListWritesSecMb, dfs.WritesSecMb, dt);
            Helper.AddValueToList(dfsm.ListAvgReadsSecMb, dfs.AvgReadsSecMb, dt);
            Helper.AddValueToList(dfsm.ListAvgWritesSecMb, dfs.AvgWritesSecMb, dt);
            Helper.AddValueToList(dfsm.ListWritesSec, dfs.WritesSec, dt);
            Helper.AddValueToList(dfsm.ListReadsSec, dfs.ReadsSec, dt);
            Helper.AddValueToList(dfsm.ListAvgQueueLength, dfs.AvgQueueLength, dt);
            Helper.AddValueToList(dfsm.ListPcUtil, dfs.PcUtil, dt);
            Helper.AddValueToList(dfsm.ListReadAwait, dfs.ReadAwait, dt);
            Helper.AddValueToList(dfsm.ListWriteAwait, dfs.WriteAwait, dt);
        }

        Debug.WriteLine("Vm refreshdata DiskFileSystems: " + DiskFileSystems.Count);
    }

    public override void Dispose()
    {
        // Unsubscribes first, so no further model refresh reaches this item while it is being torn
        // down.
        PgServerVM.ServerModel.DataRefreshed -= ServerDataRefreshed;
        foreach (var child in Children)
        {
            child?.Dispose();
        }

        // Removes the first child repeatedly until none remain, leaving Children empty after each
        // child has been disposed.
        while (Children.Count > 0) //http://stackoverflow.com/a/2662411
        {
            var child = Children[0];
            Children.Remove(child);
            child = null;
        }

        PgServerVM = null;
    }
}
