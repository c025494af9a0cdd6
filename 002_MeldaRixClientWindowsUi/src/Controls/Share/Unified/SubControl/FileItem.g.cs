#pragma warning disable CS1591

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl {
    
    
    /// <summary>
    /// FileItem
    /// </summary>
    public partial class FileItem : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 18 "..\..\..\..\..\Controls\Share\Unified\SubControl\FileItem.xaml"
        internal System.Windows.Controls.Grid ItemGrid;
        
        #line default
        #line hidden
        
        
        #line 22 "..\..\..\..\..\Controls\Share\Unified\SubControl\FileItem.xaml"
        internal DynamicTextBlock FileName;
        
        #line default
        #line hidden
        
        
        #line 35 "..\..\..\..\..\Controls\Share\Unified\SubControl\FileItem.xaml"
        internal BetterButton DeleteButton;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// Initialize.
        /// </summary>
        public FileItem() {
            this.InitializeComponent();
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/MeldaRix;component/controls/share/unified/subcontrol/fileitem.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\Controls\Share\Unified\SubControl\FileItem.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.0.0")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.ItemGrid = ((System.Windows.Controls.Grid)(target));
            break;
            case 2:
            this.FileName = ((DynamicTextBlock)(target));
            break;
            case 3:
            this.DeleteButton = ((BetterButton)(target));
            break;
            default:
            this._contentLoaded = true;
            break;
            }
        }
    }
}

#pragma warning restore CS1591
