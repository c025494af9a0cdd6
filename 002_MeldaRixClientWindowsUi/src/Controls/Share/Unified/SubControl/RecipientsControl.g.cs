#pragma warning disable CS1591

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl {
    
    
    /// <summary>
    /// RecipientsControl
    /// </summary>
    public partial class RecipientsControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 17 "..\..\..\..\..\Controls\Share\Unified\SubControl\RecipientsControl.xaml"
        internal System.Windows.Controls.TextBlock LabelField;
        
        #line default
        #line hidden
        
        
        #line 22 "..\..\..\..\..\Controls\Share\Unified\SubControl\RecipientsControl.xaml"
        internal System.Windows.Controls.TextBlock RequiredLabel;
        
        #line default
        #line hidden
        
        
        #line 29 "..\..\..\..\..\Controls\Share\Unified\SubControl\RecipientsControl.xaml"
        internal AutoCompleteTextBox AutoCompleteTextBox;
        
        #line default
        #line hidden
        
        
        #line 36 "..\..\..\..\..\Controls\Share\Unified\SubControl\RecipientsControl.xaml"
        internal BetterButton AddressBookButton;
        
        #line default
        #line hidden
        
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
            System.Uri resourceLocater = new System.Uri("/MeldaRix;component/controls/share/unified/subcontrol/recipientscontrol.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\Controls\Share\Unified\SubControl\RecipientsControl.xaml"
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
            this.LabelField = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 2:
            this.RequiredLabel = ((System.Windows.Controls.TextBlock)(target));
            break;
            case 3:
            this.AutoCompleteTextBox = ((AutoCompleteTextBox)(target));
            break;
            case 4:
            this.AddressBookButton = ((BetterButton)(target));
            break;
            default:
            this._contentLoaded = true;
            break;
            }
        }
    }
}

#pragma warning restore CS1591
