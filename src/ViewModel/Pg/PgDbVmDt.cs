/*
 * A Postgres database tree node that keeps a rolling series of its session count for a chart.
 * InitListRetro seeds the series using the server's DataPoints and Interval, the current time and
 * 0. Each server refresh then appends the current Sessions metric with a timestamp. Dispose
 * detaches that handler before base disposal, so a removed node stops sampling.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using priteZaCommon.Model;
using priteZaCommon.Model.Pg.Db;
using priteZaCommon.Vm.Pg;
using priteZaCommon.Vm.Sql;

namespace quateRo.ViewModel.Pg
{
    public class PgDbVmDt : PgDbVm
    {
        public PgDbVmDt(PgDb dbModel, PgServerVmDt parentPgServerVM)
            : base(dbModel, parentPgServerVM, true, "Images\\database_blue.png",  "Images\\Greyed\\database_grey.png", App.IsLiteModeEnabled)
        {
            priteZaCommon.Helper.InitListRetro(Connections, PgServerVmDt.DataPoints, DateTime.Now, parentPgServerVM.Interval, 0d);
            parentPgServerVM.DataRefreshed += ServerDataRefreshed;
        }

        /// <summary>The database's sessions at each server sample, drawn by its Connections chart.</summary>
        public List<KeyValuePair<DateTime, double>> Connections { get; } = new List<KeyValuePair<DateTime, double>>();

        private void ServerDataRefreshed(object sender, EventArgs e)
        {
            priteZaCommon.Helper.AddValueToList(Connections, DbModel.Metrics.Sessions, DateTime.Now);
        }

        public override void Dispose()
        {
            ParentServerVM.DataRefreshed -= ServerDataRefreshed;
            base.Dispose();
        }
    }
}
