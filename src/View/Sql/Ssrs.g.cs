#pragma warning disable CS1591

namespace quateRo.View.Sql {
    
    
    /// <summary>
    /// Ssrs
    /// </summary>
    public partial class Ssrs : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 33 "..\..\..\View\Sql\Ssrs.xaml"
        internal System.Windows.Controls.TextBlock DisplayNameText;
        
        #line default
        #line hidden
        
        
        #line 42 "..\..\..\View\Sql\Ssrs.xaml"
        internal MahApps.Metro.Controls.MetroAnimatedSingleRowTabControl tabControlSsrs;
        
        #line default
        #line hidden
        
        
        #line 44 "..\..\..\View\Sql\Ssrs.xaml"
        internal System.Windows.Controls.TabItem tabExecution;
        
        #line default
        #line hidden
        
        
        #line 53 "..\..\..\View\Sql\Ssrs.xaml"
        internal System.Windows.Controls.TextBlock ActiveReportTitle;
        
        #line default
        #line hidden
        
        
        #line 63 "..\..\..\View\Sql\Ssrs.xaml"
        internal System.Windows.Controls.Button RefreshButton;
        
        #line default
        #line hidden
        
        
        #line 78 "..\..\..\View\Sql\Ssrs.xaml"
        internal Infragistics.Controls.Interactions.XamBusyIndicator BusyIndicator1;
        
        #line default
        #line hidden
        
        
        #line 83 "..\..\..\View\Sql\Ssrs.xaml"
        internal Infragistics.Controls.Grids.XamGrid dataGridSsrsActives;
        
        #line default
        #line hidden
        
        
        #line 95 "..\..\..\View\Sql\Ssrs.xaml"
        internal System.Windows.Controls.TextBlock RecentExecutionsTitle;
        
        #line default
        #line hidden
        
        
        #line 104 "..\..\..\View\Sql\Ssrs.xaml"
        internal Infragistics.Controls.Grids.XamGrid dataGridSsrsExecutions;

        #line default
        #line hidden


        #line 134 "..\..\..\View\Sql\Ssrs.xaml"
        internal System.Windows.Controls.TextBox ExecutionDetailsText;

        #line default
        #line hidden


        #line 140 "..\..\..\View\Sql\Ssrs.xaml"
        internal System.Windows.Controls.TabItem tabSubscriptions;

        #line default
        #line hidden


        #line 149 "..\..\..\View\Sql\Ssrs.xaml"
        internal System.Windows.Controls.Button RefreshSubsButton;

        #line default
        #line hidden


        #line 166 "..\..\..\View\Sql\Ssrs.xaml"
        internal Infragistics.Controls.Interactions.XamBusyIndicator BusyIndicator2;

        #line default
        #line hidden


        #line 172 "..\..\..\View\Sql\Ssrs.xaml"
        internal Infragistics.Controls.Grids.XamGrid dataGridSsrsSubscriptions;

        #line default
        #line hidden


        #line 201 "..\..\..\View\Sql\Ssrs.xaml"
        internal System.Windows.Controls.TextBox LastStatusText;

        #line default
        #line hidden


        #line 215 "..\..\..\View\Sql\Ssrs.xaml"
        internal System.Windows.Controls.TextBox ParametersText;

        #line default
        #line hidden


        #line 221 "..\..\..\View\Sql\Ssrs.xaml"
        internal System.Windows.Controls.TextBox MatchDataText;

        #line default
        #line hidden

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/quateRo;component/view/sql/ssrs.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\View\Sql\Ssrs.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.LayoutUpdated += new System.EventHandler(this.UserControl_LayoutUpdated);
            return;
            case 2:
            this.DisplayNameText = ((System.Windows.Controls.TextBlock)(target));
            
            #line 33 "..\..\..\View\Sql\Ssrs.xaml"
            this.DisplayNameText.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.DisplayNameText_MouseDown);
            
            #line default
            #line hidden
            return;
            case 3:
            this.tabControlSsrs = ((MahApps.Metro.Controls.MetroAnimatedSingleRowTabControl)(target));

            #line 42 "..\..\..\View\Sql\Ssrs.xaml"
            this.tabControlSsrs.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.tabControlSsrs_SelectionChanged);

            #line default
            #line hidden
            return;
            case 4:
            this.tabExecution = ((System.Windows.Controls.TabItem)(target));
            return;
            case 5:
            this.ActiveReportTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 6:
            this.RefreshButton = ((System.Windows.Controls.Button)(target));
            
            #line 63 "..\..\..\View\Sql\Ssrs.xaml"
            this.RefreshButton.Click += new System.Windows.RoutedEventHandler(this.Refresh_Click);
            
            #line default
            #line hidden
            return;
            case 7:
            this.BusyIndicator1 = ((Infragistics.Controls.Interactions.XamBusyIndicator)(target));
            return;
            case 8:
            this.dataGridSsrsActives = ((Infragistics.Controls.Grids.XamGrid)(target));
            
            #line 83 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsActives.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.DataGridSsrsExecutions_MouseLeftButtonUp);
            
            #line default
            #line hidden
            
            #line 83 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsActives.KeyUp += new System.Windows.Input.KeyEventHandler(this.DataGridSsrsExecutions_KeyUp);
            
            #line default
            #line hidden
            
            #line 83 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsActives.MouseMove += new System.Windows.Input.MouseEventHandler(this.DataGrid_MouseMove);
            
            #line default
            #line hidden
            
            #line 83 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsActives.MouseLeave += new System.Windows.Input.MouseEventHandler(this.DataGrid_MouseLeave);
            
            #line default
            #line hidden
            return;
            case 9:
            
            #line 89 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_Copy_Click);
            
            #line default
            #line hidden
            return;
            case 10:
            
            #line 90 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_CopyWithHeaders_Click);
            
            #line default
            #line hidden
            return;
            case 11:
            
            #line 91 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_SelectAll_Click);
            
            #line default
            #line hidden
            return;
            case 12:
            
            #line 92 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_CSV_Click);
            
            #line default
            #line hidden
            return;
            case 13:
            
            #line 93 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_ExportFolder_Click);
            
            #line default
            #line hidden
            return;
            case 14:
            this.RecentExecutionsTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 15:
            this.dataGridSsrsExecutions = ((Infragistics.Controls.Grids.XamGrid)(target));
            
            #line 104 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsExecutions.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.DataGridSsrsExecutions_MouseLeftButtonUp);
            
            #line default
            #line hidden
            
            #line 104 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsExecutions.KeyUp += new System.Windows.Input.KeyEventHandler(this.DataGridSsrsExecutions_KeyUp);
            
            #line default
            #line hidden
            
            #line 104 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsExecutions.MouseMove += new System.Windows.Input.MouseEventHandler(this.DataGrid_MouseMove);
            
            #line default
            #line hidden
            
            #line 104 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsExecutions.MouseLeave += new System.Windows.Input.MouseEventHandler(this.DataGrid_MouseLeave);
            
            #line default
            #line hidden
            return;
            case 16:
            
            #line 110 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_Copy_Click);
            
            #line default
            #line hidden
            return;
            case 17:
            
            #line 111 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_CopyWithHeaders_Click);
            
            #line default
            #line hidden
            return;
            case 18:
            
            #line 112 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_SelectAll_Click);
            
            #line default
            #line hidden
            return;
            case 19:
            
            #line 113 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_CSV_Click);
            
            #line default
            #line hidden
            return;
            case 20:
            
            #line 114 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_ExportFolder_Click);
            
            #line default
            #line hidden
            return;
            case 21:
            this.ExecutionDetailsText = ((System.Windows.Controls.TextBox)(target));
            return;
            case 22:
            this.tabSubscriptions = ((System.Windows.Controls.TabItem)(target));
            return;
            case 23:
            this.RefreshSubsButton = ((System.Windows.Controls.Button)(target));
            
            #line 149 "..\..\..\View\Sql\Ssrs.xaml"
            this.RefreshSubsButton.Click += new System.Windows.RoutedEventHandler(this.RefreshSubs_Click);
            
            #line default
            #line hidden
            return;
            case 24:
            this.BusyIndicator2 = ((Infragistics.Controls.Interactions.XamBusyIndicator)(target));
            return;
            case 25:
            this.dataGridSsrsSubscriptions = ((Infragistics.Controls.Grids.XamGrid)(target));
            
            #line 172 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsSubscriptions.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.DataGridSsrsSubscriptions_MouseLeftButtonUp);
            
            #line default
            #line hidden
            
            #line 172 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsSubscriptions.KeyUp += new System.Windows.Input.KeyEventHandler(this.DataGridSsrsSubscriptions_KeyUp);
            
            #line default
            #line hidden
            
            #line 172 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsSubscriptions.MouseMove += new System.Windows.Input.MouseEventHandler(this.DataGrid_MouseMove);
            
            #line default
            #line hidden
            
            #line 172 "..\..\..\View\Sql\Ssrs.xaml"
            this.dataGridSsrsSubscriptions.MouseLeave += new System.Windows.Input.MouseEventHandler(this.DataGrid_MouseLeave);
            
            #line default
            #line hidden
            return;
            case 26:
            
            #line 187 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_Copy_Click);
            
            #line default
            #line hidden
            return;
            case 27:
            
            #line 188 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_CopyWithHeaders_Click);
            
            #line default
            #line hidden
            return;
            case 28:
            
            #line 189 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_SelectAll_Click);
            
            #line default
            #line hidden
            return;
            case 29:
            
            #line 190 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_CSV_Click);
            
            #line default
            #line hidden
            return;
            case 30:
            
            #line 191 "..\..\..\View\Sql\Ssrs.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_ExportFolder_Click);
            
            #line default
            #line hidden
            return;
            case 31:
            this.LastStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
            case 32:
            this.ParametersText = ((System.Windows.Controls.TextBox)(target));
            return;
            case 33:
            this.MatchDataText = ((System.Windows.Controls.TextBox)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
