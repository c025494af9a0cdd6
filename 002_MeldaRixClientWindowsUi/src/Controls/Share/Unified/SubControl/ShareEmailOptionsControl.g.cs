#pragma warning disable CS1591

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl {
    
    
    /// <summary>
    /// ShareEmailOptionsControl
    /// </summary>
    public partial class ShareEmailOptionsControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 17 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal System.Windows.Controls.Grid AccessOptions;
        
        #line default
        #line hidden
        
        
        #line 28 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal DropdownControl RecipientsOptions;
        
        #line default
        #line hidden
        
        
        #line 38 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal MessageBannerControl EncryptInfoMessage;
        
        #line default
        #line hidden
        
        
        #line 50 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal DropdownControl ExpireOptions;
        
        #line default
        #line hidden
        
        
        #line 58 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal DropdownControl MaxDownloads;
        
        #line default
        #line hidden
        
        
        #line 67 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal System.Windows.Controls.CheckBox RequireRecipientLogin;
        
        #line default
        #line hidden
        
        
        #line 73 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal System.Windows.Controls.TextBlock RequireRecipientLoginText;
        
        #line default
        #line hidden
        
        
        #line 79 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal System.Windows.Controls.CheckBox LinkToLatest;
        
        #line default
        #line hidden
        
        
        #line 85 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal System.Windows.Controls.CheckBox AddWaterMarker;
        
        #line default
        #line hidden
        
        
        #line 96 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal System.Windows.Controls.CheckBox NotifyMe;
        
        #line default
        #line hidden
        
        
        #line 102 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal System.Windows.Controls.TextBlock NotifyMeText;
        
        #line default
        #line hidden
        
        
        #line 108 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
        internal System.Windows.Controls.CheckBox SendMeACopy;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// Initialize.
        /// </summary>
        public ShareEmailOptionsControl() {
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
            System.Uri resourceLocater = new System.Uri("/MeldaRix;component/controls/share/unified/subcontrol/shareemailoptionscontrol.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\Controls\Share\Unified\SubControl\ShareEmailOptionsControl.xaml"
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
            this.AccessOptions = ((System.Windows.Controls.Grid)(target));
            break;
            case 2:
            this.RecipientsOptions = ((DropdownControl)(target));
            break;
            case 3:
            this.EncryptInfoMessage = ((MessageBannerControl)(target));
            break;
            case 4:
            this.ExpireOptions = ((DropdownControl)(target));
            break;
            case 5:
            this.MaxDownloads = ((DropdownControl)(target));
            break;
            case 6:
            this.RequireRecipientLogin = ((System.Windows.Controls.CheckBox)(target));
            break;
            case 7:
            this.RequireRecipientLoginText = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 8:
            this.LinkToLatest = ((System.Windows.Controls.CheckBox)(target));
            break;
            case 9:
            this.AddWaterMarker = ((System.Windows.Controls.CheckBox)(target));
            break;
            case 10:
            this.NotifyMe = ((System.Windows.Controls.CheckBox)(target));
            break;
            case 11:
            this.NotifyMeText = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 12:
            this.SendMeACopy = ((System.Windows.Controls.CheckBox)(target));
            break;
            default:
            this._contentLoaded = true;
            break;
            }
        }
    }
}

#pragma warning restore CS1591
