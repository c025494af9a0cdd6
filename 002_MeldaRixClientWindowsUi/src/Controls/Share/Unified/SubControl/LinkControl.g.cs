#pragma warning disable CS1591

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl {
    
    
    /// <summary>
    /// LinkControl
    /// </summary>
    public partial class LinkControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        internal System.Windows.Controls.Image ExpirationImage;
        
        internal System.Windows.Controls.Image VersionsImage;
        
        internal System.Windows.Controls.Image ErrorImage;
        
        internal ButtonWithOptions EditButton;
        
        internal BetterButton EllipsisButton;
        
        internal System.Windows.Controls.TextBox ShareLinkTextBlock;
        
        private bool _contentLoaded;
        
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
            System.Uri resourceLocater = new System.Uri("/MeldaRix;component/controls/share/unified/subcontrol/linkcontrol.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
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
            ((MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl.LinkControl)(target)).Unloaded += new System.Windows.RoutedEventHandler(this.UserControl_Unloaded);
            break;
            case 2:
            this.ExpirationImage = ((System.Windows.Controls.Image)(target));
            break;
            case 3:
            this.VersionsImage = ((System.Windows.Controls.Image)(target));
            break;
            case 4:
            this.ErrorImage = ((System.Windows.Controls.Image)(target));
            break;
            case 5:
            this.EditButton = ((ButtonWithOptions)(target));
            break;
            case 6:
            this.EllipsisButton = ((BetterButton)(target));
            break;
            case 7:
            this.ShareLinkTextBlock = ((System.Windows.Controls.TextBox)(target));
            break;
            default:
            this._contentLoaded = true;
            break;
            }
        }
    }
}

#pragma warning restore CS1591
