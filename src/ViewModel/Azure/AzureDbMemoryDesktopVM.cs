/*
 * Builds the desktop view model for one Azure database's memory charts, on top of a shared base
 * class that supplies AzureDb, AzureDbVM, IsSelected and the icon methods. For each counter, a
 * baseline series is kept as a linked list of (timestamp, value) pairs. CalculateRollingAverages
 * refreshes the averages held by the database view model. PopulateAvgSeriesdata then copies each
 * counter's current average across every timestamp of the CPU sample list, which gives a flat
 * reference line for each chart. DisplayAverages writes its setting through to the app-wide
 * ShowHourBaseline flag, which the populate step reads.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace quateRo.ViewModel.Azure
{
    public class AzureDbMemoryDesktopVM : priteZaCommon.Vm.Azure.AzureDbMemoryVM
    {
        #region Baseline Pc Series Data
        /// <summary>
        /// Set once in the constructor and only exposed through the read-only ControlTitle
        /// property.
        /// </summary>
        private string _controlTitle;

        /// <summary>
        /// Dash pattern for the average lines: 4 units drawn, then 2 units gap. In WPF these units
        /// are multiples of the stroke thickness, so at 2.5 they come to 10 and 5.
        /// </summary>
        public DoubleCollection AvgDashArray { get; set; }

        /// <summary>
        /// Backing field for DisplayAverages. It is not read by PopulateAvgSeriesdata, which checks
        /// App.ShowHourBaseline instead.
        /// </summary>
        private bool displayAverages;

        public double AvgLineThickness { get; set; } = 2.5;

        
        /// <summary>
        /// Each RA list is cleared and rebuilt as a whole by PopulateAvgSeriesdata, and its entries
        /// line up one-to-one with the timestamps in AzureDb.ListCpu. Replacing a list instance
        /// through its setter raises no change notification.
        /// </summary>
        public LinkedList<KeyValuePair<System.DateTime, double>> MemPcOfDtuRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> BufferLazyWritesRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> BufferPageLookupsRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> BufferReadaheadPagesRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> PlanCacheRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> GrantsOutstandingRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> GrantsPendingRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> BufferRatioRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> PlanRatioRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> WorkspaceGrantedRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> WorkspacePendingRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> BufferPagePhysicalReadsSecRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> BufferPagePhysicalWritesSecRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> BufferTargetRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> BufferTotalRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> BufferFreeRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> PleRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> AvgGrantWaitMsRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();
        public LinkedList<KeyValuePair<System.DateTime, double>> FreeListStallsRAList { get; set; } = new LinkedList<KeyValuePair<System.DateTime, double>>();


        public bool DisplayAverages
        {
            get
            {
                return displayAverages;
            }
            set
            {
                // The global flag is set and saved before the local field, so the persisted
                // setting and the value that PopulateAvgSeriesdata checks change together. Unlike
                // DisplayBusyIndicator, this setter does not skip equal values, so every
                // assignment saves and raises PropertyChanged.
                App.ShowHourBaseline = value;
                App.SaveVolatileProperties();
                displayAverages = value;
                OnPropertyChanged("DisplayAverages");
            }
        }

        private bool _displayBusyIndicator;
        public bool DisplayBusyIndicator
        {
            get
            {
                return _displayBusyIndicator;
            }
            set
            {
                // The equality guard stops redundant PropertyChanged events when the indicator is
                // set to the value it already has.
                if (_displayBusyIndicator == value)
                {
                    return;
                }
                _displayBusyIndicator = value;
                OnPropertyChanged("DisplayBusyIndicator");
            }
        }

        public string ControlTitle
        {
            get
            {
                return _controlTitle;
            }
        }
        #endregion


        #region Constrctor/Destroctor
        public AzureDbMemoryDesktopVM(DesktopAzureDbVM dbVm) : base(dbVm)
        {
            // A database named "Sales", for example, gives the title "Sales > Memory".
            _controlTitle = AzureDb.Name + " > Memory";

            // Both icon paths are assigned before EnableIcon is called.
            _enabledIconPath = "Images\\mem_chip.png";
            _disabledIconPath = "Images\\Greyed\\mem_chip_grey.png";

            // The icon is enabled first and then disabled in lite mode, so when IsLiteModeEnabled
            // is true the greyed icon wins.
            this.EnableIcon();

            //if not HC need to grey out
            if (App.IsLiteModeEnabled)
            {
                this.DisableIcon();
            }

            // Created here rather than at the declaration, so AvgDashArray is null until the
            // constructor has run.
            AvgDashArray = new DoubleCollection() { 4, 2 };
        }
        #endregion


        #region Methods
        /// <summary>
        /// Delegates to the database view model, which holds the RACountersDic values. Call this
        /// before PopulateAvgSeriesdata, or the series are filled with whatever averages were
        /// computed last.
        /// </summary>
        public void CalculateRollingAverages()
        {
            AzureDbVM.CalculateRollingAverages();
        }

        /// <summary>
        /// Turns each rolling-average scalar into a series that the chart can draw alongside the
        /// live data.
        /// </summary>
        public void PopulateAvgSeriesdata()
        {
            #region Chart fills
            // Rebuilds in two cases: when baselines are switched on and this view is selected, or
            // when AzureDb.RefreshCounter is exactly 3, whatever the selection or setting. In
            // every other case the lists keep their previous contents.
            if ((App.ShowHourBaseline && this.IsSelected) || AzureDb.RefreshCounter == 3)
            {
                //clear lists
                MemPcOfDtuRAList.Clear();
                // All lists are cleared before refilling, so repeated calls replace the points
                // instead of appending to them. If ListCpu is empty, every list ends up empty.
                BufferLazyWritesRAList.Clear();
                BufferPageLookupsRAList.Clear();
                BufferReadaheadPagesRAList.Clear();
                PlanCacheRAList.Clear();
                GrantsOutstandingRAList.Clear();
                GrantsPendingRAList.Clear();
                BufferRatioRAList.Clear();
                PlanRatioRAList.Clear();
                WorkspaceGrantedRAList.Clear();
                WorkspacePendingRAList.Clear();
                BufferPagePhysicalReadsSecRAList.Clear();
                BufferPagePhysicalWritesSecRAList.Clear();
                BufferTargetRAList.Clear();
                BufferTotalRAList.Clear();
                BufferFreeRAList.Clear();
                PleRAList.Clear();
                AvgGrantWaitMsRAList.Clear();
                FreeListStallsRAList.Clear();

                // ListCpu provides only the timestamps. Its values are ignored, so each series has
                // as many points as ListCpu has entries.
                foreach (var kv in AzureDb.ListCpu)
                {
                    // Every point in a series carries the same average. With three CPU timestamps
                    // and an average of 40, for example, the series is (t1,40), (t2,40), (t3,40),
                    // which draws a horizontal line. The dictionary is indexed by key on each
                    // iteration, so a missing key fails the whole rebuild partway through.
                    MemPcOfDtuRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["DtuMemoryPc"].Avg));
                    BufferLazyWritesRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["BufferLazyWrites"].Avg));
                    BufferPageLookupsRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["BufferPageLookups"].Avg));
                    BufferReadaheadPagesRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["BufferReadaheadPages"].Avg));
                    PlanCacheRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["PlanCacheMb"].Avg));
                    GrantsOutstandingRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["GrantsOutstanding"].Avg));
                    GrantsPendingRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["GrantsPending"].Avg));
                    BufferRatioRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["BufferRatio"].Avg));
                    PlanRatioRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["PlanRatio"].Avg));
                    WorkspaceGrantedRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["WorkspaceGranted"].Avg));
                    WorkspacePendingRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["GrantsPending"].Avg));
                    BufferPagePhysicalReadsSecRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["BufferPagePhysicalReadsSec"].Avg));
                    BufferPagePhysicalWritesSecRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["BufferPagePhysicalWritesSec"].Avg));
                    BufferTargetRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["BufferTargetMb"].Avg));
                    // BufferTotalRAList is filled from the "InstanceTotalMb" counter. As with
                    // several other lists, the list name and the dictionary key differ.
                    BufferTotalRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["InstanceTotalMb"].Avg));
                    BufferFreeRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["BufferFreeMb"].Avg));
                    PleRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["BufferPle"].Avg));
                    AvgGrantWaitMsRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["AvgGrantWaitMs"].Avg));
                    // Each series is filled from the RACountersDic key named on its line. When
                    // adding a counter, add a list, a Clear call and an AddLast here so that the
                    // timestamps stay aligned.
                    FreeListStallsRAList.AddLast(new KeyValuePair<System.DateTime, double>(kv.Key, AzureDbVM.RACountersDic["FreeListStalls"].Avg));
                }
            }
        }
    #endregion
    #endregion
}
}
