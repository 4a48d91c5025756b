/*
 * Reporting-services tree item for one server. Built from a server VM, it creates an Ssrs model
 * for that server and subscribes to the VM's DataRefreshed event, which Dispose unsubscribes. On
 * each refresh it switches between the enabled and disabled icons and sets EnabledMessage when
 * reporting services are unavailable, either because the engine runs in Lite mode or because the
 * server reports no SSRS.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using priteZaCommon;

namespace quateRo.ViewModel.Sql
{
    using NLog;
    using PlantUml.Net;
    using priteZaCommon.DTO;
    using priteZaCommon.Model.Sql;
    using priteZaCommon.Vm;

    public class SsrsVM : TreeViewItemVM
    {
        public Ssrs Ssrs;
        public SqlServerVMDt SqlServerVm;
        public SqlServer SqlServer { get; set; }
        private string _controlTitle;
        /// <summary>
        /// Static, so each constructed instance reassigns the same shared logger.
        /// </summary>
        private static Logger logger;
        public SsrsSubscription SelectedSubscription;
        public string EnabledMessage;
        private string _errorFileFolder;
        private bool _isBusy;

        public string ControlTitle
        {
            get { return _controlTitle; }
        }

        public string ErrorFileFolder
        {
            get
            {
                return _errorFileFolder;
            }
            set
            {
                if (_errorFileFolder == value) return;
                _errorFileFolder = value;
                OnPropertyChanged("ErrorFileFolder");
            }
        }
        public bool IsBusy
        {
            get { return _isBusy;}
            set { if (_isBusy == value) { return; } 
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        private Stopwatch _stopWatch = new Stopwatch();
        /// <summary>
        /// Leaves the server, its VM and the Ssrs model unset and subscribes to no refresh event.
        /// </summary>
        public SsrsVM() : base(null, true, null, null, false)
        {
            
        }
        public SsrsVM(SqlServerVMDt sqlServerVm) : base(null, true,
            "Images\\report.png",
            "Images\\Greyed\\report_grey.png",
            App.IsLiteModeEnabled)
        {
            SqlServerVm = sqlServerVm;
            SqlServer = sqlServerVm.ServerModel;
            Ssrs = new Ssrs(SqlServer);
            _controlTitle = SqlServer.DisplayName + " - SSRS";
            logger = NLog.LogManager.GetCurrentClassLogger();
            SqlServerVm.DataRefreshed += HandleSqlServerRefresh;
        }

        public override void Dispose()
        {
            SqlServerVm.DataRefreshed -= HandleSqlServerRefresh;
        }

        /// <summary>
        /// The Lite-mode check runs first, so its message wins even on a server without SSRS. When
        /// SSRS is available only the icon changes, and EnabledMessage keeps any text set by an
        /// earlier refresh.
        /// </summary>
        public void HandleSqlServerRefresh(object sender, EventArgs e)
        {
            if (App.EngineVersion == App.EngineVersionEnum.Lite)
            {
                IconPath = _disabledIconPath;
                EnabledMessage = "Reporting Services Not Available In Lite Mode.";
                return;
            }
            
            if (!SqlServer.HasSsrs)
            {
                IconPath = _disabledIconPath;
                EnabledMessage = "Reporting Services Not Installed On This Instance.";
                return;
            }
            IconPath = _enabledIconPath;
        }
    }
}
