#pragma warning disable CS1591

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl {
    
    
    /// <summary>
    /// ShareLinkOptionsControl
    /// </summary>
    public partial class ShareLinkOptionsControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 17 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareLinkOptionsControl.xaml"
        internal System.Windows.Controls.StackPanel AccessOptionsSection;
        
        #line default
        #line hidden
        
        
        #line 38 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareLinkOptionsControl.xaml"
        internal DropdownControl RecipientsOptions;
        
        #line default
        #line hidden
        
        
        #line 53 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareLinkOptionsControl.xaml"
        internal DropdownControl WhoCanAccessThisLink;
        
        #line default
        #line hidden
        
        
        #line 64 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareLinkOptionsControl.xaml"
        internal MessageBannerControl ShareAccessLevelWarning;
        
        #line default
        #line hidden
        
        
        #line 79 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareLinkOptionsControl.xaml"
        internal DropdownControl ExpireOptions;
        
        #line default
        #line hidden
        
        
        #line 90 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareLinkOptionsControl.xaml"
        internal System.Windows.Controls.CheckBox LinkToLatest;
        
        #line default
        #line hidden
        
        
        #line 99 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareLinkOptionsControl.xaml"
        internal System.Windows.Controls.CheckBox AddWatermark;
        
        #line default
        #line hidden
        
        
        #line 114 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareLinkOptionsControl.xaml"
        internal MessageBannerControl PreExistingLinkError;
        
        #line default
        #line hidden
        
        
        #line 131 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareLinkOptionsControl.xaml"
        internal System.Windows.Controls.StackPanel NotificationsSection;
        
        #line default
        #line hidden
        
        
        #line 143 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareLinkOptionsControl.xaml"
        internal System.Windows.Controls.CheckBox NotifyMe;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// Initialize.
        /// </summary>
        public ShareLinkOptionsControl() {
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
            System.Uri resourceLocater = new System.Uri("/MeldaRix;component/controls/share/unified/subcontrol/sharelinkoptionscontrol.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareLinkOptionsControl.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.0.0")]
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
            this.AccessOptionsSection = ((System.Windows.Controls.StackPanel)(target));
            break;
            case 2:
            this.RecipientsOptions = ((DropdownControl)(target));
            break;
            case 3:
            this.WhoCanAccessThisLink = ((DropdownControl)(target));
            break;
            case 4:
            this.ShareAccessLevelWarning = ((MessageBannerControl)(target));
            break;
            case 5:
            this.ExpireOptions = ((DropdownControl)(target));
            break;
            case 6:
            this.LinkToLatest = ((System.Windows.Controls.CheckBox)(target));
            break;
            case 7:
            this.AddWatermark = ((System.Windows.Controls.CheckBox)(target));
            break;
            case 8:
            this.PreExistingLinkError = ((MessageBannerControl)(target));
            break;
            case 9:
            this.NotificationsSection = ((System.Windows.Controls.StackPanel)(target));
            break;
            case 10:
            this.NotifyMe = ((System.Windows.Controls.CheckBox)(target));
            break;
            default:
            this._contentLoaded = true;
            break;
            }
        }
    }
}

#pragma warning restore CS1591
