#pragma warning disable CS1591

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl {
    
    
    /// <summary>
    /// BundleLinkControl
    /// </summary>
    public partial class BundleLinkControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 17 "..\..\..\..\..\Controls\Share\Unified\SubControl\BundleLinkControl.xaml"
        internal System.Windows.Controls.Border BackgroundBorder;
        
        #line default
        #line hidden
        
        
        #line 25 "..\..\..\..\..\Controls\Share\Unified\SubControl\BundleLinkControl.xaml"
        internal System.Windows.Controls.DockPanel InfoPanel;
        
        #line default
        #line hidden
        
        
        #line 30 "..\..\..\..\..\Controls\Share\Unified\SubControl\BundleLinkControl.xaml"
        internal System.Windows.Controls.Image InfoIconImage;
        
        #line default
        #line hidden
        
        
        #line 34 "..\..\..\..\..\Controls\Share\Unified\SubControl\BundleLinkControl.xaml"
        internal BetterButton EditOptionsButton;
        
        #line default
        #line hidden
        
        
        #line 44 "..\..\..\..\..\Controls\Share\Unified\SubControl\BundleLinkControl.xaml"
        internal System.Windows.Controls.TextBox ShareLinkTextBlock;
        
        #line default
        #line hidden
        
        
        #line 50 "..\..\..\..\..\Controls\Share\Unified\SubControl\BundleLinkControl.xaml"
        internal System.Windows.Controls.DockPanel ButtonPanel;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// Initialize.
        /// </summary>
        public BundleLinkControl() {
            this.InitializeComponent();
        }
        
        private void UserControl_Unloaded(object sender, System.Windows.RoutedEventArgs e) {
            MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl.BundleLinkControlViewModel viewModel = DataContext as ViewModels.Share.Unified.SubControl.BundleLinkControlViewModel;
            if (viewModel != null)
            {
                viewModel.OnUnloaded();
            }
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
            System.Uri resourceLocater = new System.Uri("/MeldaRix;component/controls/share/unified/subcontrol/bundlelinkcontrol.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\Controls\Share\Unified\SubControl\BundleLinkControl.xaml"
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
            
            #line 8 "..\..\..\..\..\Controls\Share\Unified\SubControl\BundleLinkControl.xaml"
            ((MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl.BundleLinkControl)(target)).Unloaded += new System.Windows.RoutedEventHandler(this.UserControl_Unloaded);
            
            #line default
            #line hidden
            break;
            case 2:
            this.BackgroundBorder = ((System.Windows.Controls.Border)(target));
            break;
            case 3:
            this.InfoPanel = ((System.Windows.Controls.DockPanel)(target));
            break;
            case 4:
            this.InfoIconImage = ((System.Windows.Controls.Image)(target));
            break;
            case 5:
            this.EditOptionsButton = ((BetterButton)(target));
            break;
            case 6:
            this.ShareLinkTextBlock = ((System.Windows.Controls.TextBox)(target));
            break;
            case 7:
            this.ButtonPanel = ((System.Windows.Controls.DockPanel)(target));
            break;
            default:
            this._contentLoaded = true;
            break;
            }
        }
    }
}

#pragma warning restore CS1591
