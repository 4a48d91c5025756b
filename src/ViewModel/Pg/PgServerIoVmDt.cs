/*
 * Keeps an observable list of IO statistics rows in step with the server model's PgStatIoList.
 * When the parent server raises DataRefreshed and this item is selected, the sync is queued on the
 * UI dispatcher. The sync updates rows matched on backend type, object and context, adds rows that
 * are new, and then removes rows the model no longer has.
 */
using priteZaCommon.Model.Pg;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Abstract;
using priteZaCommon.Vm.Pg;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using priteZaCommon;

namespace quateRo.ViewModel.Pg;

public class PgServerIoVmDt : AbstractIoVm
{
    public PgServerVm ParentServerVm;
    public ObservableCollection<PgStatIo> PgStatIos { get; set; } = new ObservableCollection<PgStatIo>();

    public PgServerIoVmDt(PgServerVm parentServer, bool lazyLoadChildren) : base(parentServer, lazyLoadChildren)
    {
        ParentServerVm = parentServer;
        _enabledIconPath = "Images\\page_copy.png";
        _disabledIconPath = "Images\\Greyed\\page_copy_grey.png";
        EnableIcon();

        ControlTitle = ParentServerVm.Name + " IO";
        parentServer.DataRefreshed += PgServer_DataRefreshed;
    }

    private async void PgServer_DataRefreshed(object sender, EventArgs e)
    {
        // Unselected items skip the sync, so their rows fall behind until a refresh arrives while
        // they are selected.
        if (!IsSelected)
            return;

        // BeginInvoke queues the sync on the UI thread without waiting for it, so the handler
        // returns before the collection changes.
        Application.Current.Dispatcher.BeginInvoke(new Action(Action));

        return;

        void Action()
        {
            SyncModelDataToVmCollection();
        }
    }

    public void SyncModelDataToVmCollection()
    {
        // Locks on the model's list itself, so the sync excludes any other code that locks on the
        // same list object.
        lock (ParentServerVm.ServerModel.PgStatIoList)
        {
            foreach (var io in ParentServerVm.ServerModel.PgStatIoList)
            {
                // A row's identity is the combination of backend_type, obj and context, and a
                // matching row is updated in place.
                var iov = PgStatIos.FirstOrDefault(x =>
                    x.backend_type == io.backend_type && x.obj == io.obj && x.context == io.context);
                if (iov != null)
                {
                    iov.UpdateFrom(io);
                    continue;
                }

                // The model's own object is added to the view list.
                PgStatIos.Add(io);
            }

            // Removals are collected first, because removing from PgStatIos while enumerating it
            // would throw.
            var itemsToRemove = new List<PgStatIo>();

            foreach (var iov in PgStatIos)
            {
                if (ParentServerVm.ServerModel.PgStatIoList.FirstOrDefault(x =>
                        x.backend_type == iov.backend_type && x.obj == iov.obj && x.context == iov.context) == null)
                {
                    itemsToRemove.Add(iov);
                }
            }

            foreach (var item in itemsToRemove)
            {
                PgStatIos.Remove(item);
            }
        }
    }
}
