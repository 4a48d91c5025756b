#pragma warning disable CS1591

namespace quateRo.View.Sql {
    
    
    /// <summary>
    /// IndexTreeDetails
    /// </summary>
    public partial class IndexTreeDetails : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 195 "..\..\..\View\Sql\indextreedetails.xaml"
        internal Infragistics.Controls.Grids.XamGrid dataGridIndexDetails;
        
        #line default
        #line hidden
        
        
        #line 248 "..\..\..\View\Sql\indextreedetails.xaml"
        internal Infragistics.Controls.Menus.XamContextMenu GridCopyMenuIndexes;
        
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
            System.Uri resourceLocater = new System.Uri("/quateRo;component/view/sql/indextreedetails.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\View\Sql\indextreedetails.xaml"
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
            this.dataGridIndexDetails = ((Infragistics.Controls.Grids.XamGrid)(target));
            
            #line 195 "..\..\..\View\Sql\indextreedetails.xaml"
            this.dataGridIndexDetails.MouseMove += new System.Windows.Input.MouseEventHandler(this.dataGridIndexDetails_MouseMove);
            
            #line default
            #line hidden
            
            #line 195 "..\..\..\View\Sql\indextreedetails.xaml"
            this.dataGridIndexDetails.MouseLeave += new System.Windows.Input.MouseEventHandler(this.dataGridIndexDetails_MouseLeave);
            
            #line default
            #line hidden
            return;
            case 2:
            this.GridCopyMenuIndexes = ((Infragistics.Controls.Menus.XamContextMenu)(target));
            return;
            case 3:
            
            #line 253 "..\..\..\View\Sql\indextreedetails.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.PendingDefrag_Click);
            
            #line default
            #line hidden
            return;
            case 4:
            
            #line 265 "..\..\..\View\Sql\indextreedetails.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_Copy_Click);
            
            #line default
            #line hidden
            return;
            case 5:
            
            #line 266 "..\..\..\View\Sql\indextreedetails.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_CopyWithHeaders_Click);
            
            #line default
            #line hidden
            return;
            case 6:
            
            #line 267 "..\..\..\View\Sql\indextreedetails.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_SelectAll_Click);
            
            #line default
            #line hidden
            return;
            case 7:
            
            #line 268 "..\..\..\View\Sql\indextreedetails.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_CSV_Click);
            
            #line default
            #line hidden
            return;
            case 8:
            
            #line 269 "..\..\..\View\Sql\indextreedetails.xaml"
            ((Infragistics.Controls.Menus.XamMenuItem)(target)).Click += new System.EventHandler(this.DataGrid_ExportFolder_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
