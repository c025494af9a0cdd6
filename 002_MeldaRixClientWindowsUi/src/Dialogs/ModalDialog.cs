/*
 * Provides the base for dialogs that a parent window shows in place, not as separate windows. Its
 * dependency properties describe the chrome (title, buttons, sizes, header, footer, error
 * content), which a control template binds. OnApplyTemplate finds named template parts and wires
 * their clicks. Show either honours a stored "skip" choice by running OkCommand straight away, or
 * hands the dialog to a parent window. ShowDialogAsync then waits on a shared ManualResetEvent,
 * which Close or Unloaded signals, so a caller can await the user's OK, Cancel or close.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Dialogs {
    /// <summary>
    ///     Simple dialog contentControl for use in the application
    /// </summary>
    public abstract class ModalDialog : ContentControl {
        /// <summary>
        /// Keys for a stored "don't show again" choice in SettingsProvider.UISettings; a dialog
        /// uses one by setting it as SkipId together with AllowSkip.
        /// </summary>
        public const string MakeAvailableOfflineSkipId        = "SkipDialog_MakeAvailableOffline";
        public const string LostConnectionSkipId              = "SkipDialog_LostConnection";
        public const string DeleteConfirmationSkipId          = "SkipDialog_DeleteConfirmation";
        public const string FolderPermissionsRemoveUserConfirmationSkipId = "SkipDialog_FolderPermissionsRemoveUserConfirmation";
        #region Fields
        /// <summary>
        /// Registered as dependency properties so the template and XAML can bind them. By default
        /// the close button is shown, Cancel and OK are hidden, and the background is white.
        /// </summary>
        public static readonly DependencyProperty ContentBackgroundProperty = DependencyProperty.Register("ContentBackground", typeof ( Brush ), typeof ( ModalDialog ), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty HasCloseButtonProperty = DependencyProperty.Register("HasCloseButton", typeof ( bool ), typeof ( ModalDialog ), new PropertyMetadata(true));
        public static readonly DependencyProperty HasCancelButtonProperty = DependencyProperty.Register("HasCancelButton", typeof ( bool ), typeof ( ModalDialog ), new PropertyMetadata(false));
        public static readonly DependencyProperty HasOkButtonProperty = DependencyProperty.Register("HasOkButton", typeof ( bool ), typeof ( ModalDialog ), new PropertyMetadata(false));
        public static readonly DependencyProperty CloseCommandProperty = DependencyProperty.Register("CloseCommand", typeof ( ICommand ), typeof ( ModalDialog ), new PropertyMetadata(null));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof ( string ), typeof ( ModalDialog ), new PropertyMetadata(""));
        public static readonly DependencyProperty TitleStyleProperty = DependencyProperty.Register("TitleStyle", typeof ( Style ), typeof ( ModalDialog ), new PropertyMetadata(null));
        /// <summary>
        /// True by default, so a click on the overlay outside the content leaves the dialog open;
        /// see Overlay_MouseLeftButtonDown.
        /// </summary>
        public static readonly DependencyProperty IsStickyProperty = DependencyProperty.Register("IsSticky", typeof ( bool ), typeof ( ModalDialog ), new PropertyMetadata(true));
        public static readonly DependencyProperty HeaderContentProperty = DependencyProperty.Register("HeaderContent", typeof ( object ), typeof ( ModalDialog ), new PropertyMetadata(null));
        public static readonly DependencyProperty FooterContentProperty = DependencyProperty.Register("FooterContent", typeof ( object ), typeof ( ModalDialog ), new PropertyMetadata(null));
        public static readonly DependencyProperty ErrorContentProperty = DependencyProperty.Register("ErrorContent", typeof ( object ), typeof ( ModalDialog ), new PropertyMetadata(null));
        public static readonly DependencyProperty ContentBorderBrushProperty = DependencyProperty.Register("ContentBorderBrush", typeof ( SolidColorBrush ), typeof ( ModalDialog ), new PropertyMetadata(new SolidColorBrush(Colors.White)));
        public static readonly DependencyProperty ContentBorderThicknessProperty = DependencyProperty.Register("ContentBorderThickness", typeof ( Thickness ), typeof ( ModalDialog ), new PropertyMetadata(new Thickness(0.0)));
        public static readonly DependencyProperty ContentVerticalAlignmentProperty = DependencyProperty.Register("ContentVerticalAlignment", typeof ( VerticalAlignment ), typeof ( ModalDialog ), new PropertyMetadata(VerticalAlignment.Center));
        public static readonly DependencyProperty DialogMaxHeightProperty = DependencyProperty.Register("DialogMaxHeight", typeof ( double ), typeof ( ModalDialog ), new PropertyMetadata(double.NaN));
        /// <summary>
        /// Width defaults to 380. The two heights default to NaN and are left to the template to
        /// interpret.
        /// </summary>
        public static readonly DependencyProperty DialogWidthProperty = DependencyProperty.Register("DialogWidth", typeof ( double ), typeof ( ModalDialog ), new PropertyMetadata(380.0));
        public static readonly DependencyProperty DialogHeightProperty = DependencyProperty.Register("DialogHeight", typeof ( double ), typeof ( ModalDialog ), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty ScrollViewerStyleProperty = DependencyProperty.Register("ScrollViewerStyle", typeof ( Style ), typeof ( ModalDialog ), new PropertyMetadata(null));
        public static readonly DependencyProperty OkCommandProperty = DependencyProperty.Register("OkCommand", typeof ( ICommand ), typeof ( ModalDialog ), new PropertyMetadata(null));
        public static readonly DependencyProperty OkCommandParameterProperty = DependencyProperty.Register("OkCommandParameter", typeof ( object ), typeof ( ModalDialog ), new PropertyMetadata(null));
        /// <summary>
        /// These defaults are read from AppResources once, when the static fields are initialised,
        /// so a later change to the resource does not alter the registered default.
        /// </summary>
        public static readonly DependencyProperty OkCommandTextProperty = DependencyProperty.Register("OkCommandText", typeof ( string ), typeof ( ModalDialog ), new PropertyMetadata(AppResources.Ok));
        public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register("CancelCommand", typeof ( ICommand ), typeof ( ModalDialog ), new PropertyMetadata(null));
        public static readonly DependencyProperty CancelCommandTextProperty = DependencyProperty.Register("CancelCommandText", typeof ( string ), typeof ( ModalDialog ), new PropertyMetadata(AppResources.Cancel));
        /// <summary>
        /// Skipping only takes effect when AllowSkip is true and SkipId is non-empty; both Show and
        /// OkButton_Click check this pair.
        /// </summary>
        public static readonly DependencyProperty AllowSkipProperty = DependencyProperty.Register("AllowSkip", typeof ( bool ), typeof ( ModalDialog ), new PropertyMetadata(false));
        public static readonly DependencyProperty SkipIdProperty = DependencyProperty.Register("SkipId", typeof ( string ), typeof ( ModalDialog ), new PropertyMetadata(null));

        /// <summary>
        /// Created unsignalled. ShowDialogAsync resets it before waiting, and Close and OnUnloaded
        /// set it. Once set, it stays signalled until the next reset, so every current waiter is
        /// released.
        /// </summary>
        private readonly EventWaitHandle dialogWaiter = new ManualResetEvent(false);

        #region Other Fields
        /// <summary>
        /// Captured in OnApplyTemplate for focusing. It is null before the template is applied or
        /// if the template has no "OkButton" part.
        /// </summary>
        private Button okButton;
        #endregion
        #endregion
        #region Properties
        /// <summary>
        ///     Set this to true to have the OK button get the focus (ie. if the user presses <enter> it will trigger the OK button)
        /// </summary>
        protected bool DefaultFocusOkButton { get; set; }

        public bool HasCloseButton {
            get { return (bool)GetValue(HasCloseButtonProperty); }
            set { SetValue(HasCloseButtonProperty, value); }
        }

        public bool HasCancelButton {
            get { return (bool)GetValue(HasCancelButtonProperty); }
            set { SetValue(HasCancelButtonProperty, value); }
        }

        public bool HasOkButton {
            get { return (bool)GetValue(HasOkButtonProperty); }
            set { SetValue(HasOkButtonProperty, value); }
        }

        /// <summary>
        /// The constructor fills this with a RelayCommand that runs ExecuteCloseCommmand, so the
        /// close button acts like Cancel.
        /// </summary>
        public ICommand CloseCommand {
            get { return (ICommand)GetValue(CloseCommandProperty); }
            protected set { SetValue(CloseCommandProperty, value); }
        }

        public string Title {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public Style TitleStyle {
            get { return (Style)GetValue(TitleStyleProperty); }
            set { SetValue(TitleStyleProperty, value); }
        }

        public bool IsSticky {
            get { return (bool)GetValue(IsStickyProperty); }
            set { SetValue(IsStickyProperty, value); }
        }

        public object HeaderContent {
            get { return GetValue(HeaderContentProperty); }
            set { SetValue(HeaderContentProperty, value); }
        }

        public object FooterContent {
            get { return GetValue(FooterContentProperty); }
            set { SetValue(FooterContentProperty, value); }
        }

        public object ErrorContent {
            get { return GetValue(ErrorContentProperty); }
            set { SetValue(ErrorContentProperty, value); }
        }

        public SolidColorBrush ContentBorderBrush {
            get { return (SolidColorBrush)GetValue(ContentBorderBrushProperty); }
            set { SetValue(ContentBorderBrushProperty, value); }
        }

        public Thickness ContentBorderThickness {
            get { return (Thickness)GetValue(ContentBorderThicknessProperty); }
            set { SetValue(ContentBorderThicknessProperty, value); }
        }

        public VerticalAlignment ContentVerticalAlignment {
            get { return (VerticalAlignment)GetValue(ContentVerticalAlignmentProperty); }
            set { SetValue(ContentVerticalAlignmentProperty, value); }
        }

        public double DialogMaxHeight {
            get { return (double)GetValue(DialogMaxHeightProperty); }
            set { SetValue(DialogMaxHeightProperty, value); }
        }

        public double DialogWidth {
            get { return (double)GetValue(DialogWidthProperty); }
            set { SetValue(DialogWidthProperty, value); }
        }

        public double DialogHeight {
            get { return (double)GetValue(DialogHeightProperty); }
            set { SetValue(DialogHeightProperty, value); }
        }

        public Style ScrollViewerStyle {
            get { return (Style)GetValue(ScrollViewerStyleProperty); }
            set { SetValue(ScrollViewerStyleProperty, value); }
        }

        public ICommand OkCommand {
            get { return (ICommand)GetValue(OkCommandProperty); }
            set { SetValue(OkCommandProperty, value); }
        }

        public object OkCommandParameter {
            get { return GetValue(OkCommandParameterProperty); }
            set { SetValue(OkCommandParameterProperty, value); }
        }

        public string OkCommandText {
            get { return (string)GetValue(OkCommandTextProperty); }
            set { SetValue(OkCommandTextProperty, value); }
        }

        public ICommand CancelCommand {
            get { return (ICommand)GetValue(CancelCommandProperty); }
            set { SetValue(CancelCommandProperty, value); }
        }

        public string CancelCommandText {
            get { return (string)GetValue(CancelCommandTextProperty); }
            set { SetValue(CancelCommandTextProperty, value); }
        }

        // for dialogs that have Skippable feature enabled
        public bool AllowSkip {
            get { return (bool)GetValue(AllowSkipProperty); }
            set { SetValue(AllowSkipProperty, value); }
        }

        public string SkipId {
            get { return (string)GetValue(SkipIdProperty); }
            set { SetValue(SkipIdProperty, value); }
        }

        /// <summary>
        /// Null unless the template has a "SkipCheckBox" part. OkButton_Click reads its IsChecked
        /// whenever skipping is enabled, so a skippable dialog's template is expected to provide
        /// it.
        /// </summary>
        protected CheckBox SkipCheckBox { get; private set; }
        #endregion
        #region Properties: Dependency Callbacks

        /// <summary>
        /// Set is only called while the handle is open and valid.
        /// </summary>
        private bool IsDialogWaiterValid() {
            // Set is guarded by this check so that it is never called on a handle that has been
            // closed or is invalid.
            return dialogWaiter != null && !dialogWaiter.SafeWaitHandle.IsClosed && !dialogWaiter.SafeWaitHandle.IsInvalid;
        }

        #endregion
        #region Events
        /// <summary>
        /// Raised by Close after the dialog is removed from its parent window and before any
        /// awaiting caller is released. It is not raised when the dialog is only unloaded.
        /// </summary>
        public event EventHandler OnClose;
        #endregion
        #region Constructors
        /// <summary>
        /// FindResource looks up the default title style through the resource tree. The "as Style"
        /// cast leaves TitleStyle null only if the resource found is not a Style.
        /// </summary>
        protected ModalDialog(string title = null) {
            Title = title;

            CloseCommand = new RelayCommand(ExecuteCloseCommmand);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            TitleStyle = FindResource("DefaultModalTitleStyle") as Style;
        }
        #endregion

        /// <summary>
        /// When this is left unset, Show fills it with the focused window or the current window.
        /// </summary>
        public IPrimaryWindow ParentWindow { get; set; }

        /// <summary>
        /// Example: after CreateSkippableMessage(text, DeleteConfirmationSkipId) is shown and the
        /// user ticks the skip box and presses OK, a later Show with that id finds true in
        /// UISettings and returns false without displaying anything.
        /// </summary>
        public static ModalDialog CreateSkippableMessage(string message, string skipId) {
            return new MessageDialog(message) {
                AllowSkip = true,
                SkipId    = skipId,
                HasOkButton = true,
                OkCommandText = AppResources.Ok
            };
        }

        #region Override Lifecycle Methods
        /// <summary>
        /// Each part is looked up by name and checked for null, so a template without some parts
        /// still works; those parts just get no handlers.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            var overlayBorder = GetTemplateChild("OverlayBorder") as Border;
            if (overlayBorder != null) {
                overlayBorder.MouseLeftButtonDown += Overlay_MouseLeftButtonDown;
            }
            var contentContainer = GetTemplateChild("ContentBorder") as FrameworkElement;
            if (contentContainer != null) {
                // Marking clicks in the content as handled stops them bubbling. If the content
                // sits inside the overlay, this keeps a click on the content from closing a
                // non-sticky dialog.
                contentContainer.MouseLeftButtonDown += ContentContainer_MouseLeftButtonDown;
            }

            okButton = GetTemplateChild("OkButton") as Button;
            if (okButton != null) {
                okButton.Click += OkButton_Click;
            }

            var cancelButton = GetTemplateChild("CancelButton") as Button;
            if (cancelButton != null) {
                cancelButton.Click += CancelButton_Click;
            }
            SkipCheckBox = GetTemplateChild("SkipCheckBox") as CheckBox;
        }

        /// <summary>
        /// Called to show the dialog. We look to the UISettings store to see if the user wishes to skip this
        /// dialog. If so, this call executes the Ok command without showing the dialog and returns false.
        /// Otherwise the dialog is shown and this method returns true.
        /// </summary>
        /// <returns></returns>
        public virtual bool Show() {
            var shouldSkip = false;
            // The checks short-circuit, so UISettings is only read when skipping is enabled. When
            // the stored value is true, OkCommand runs with OkCommandParameter, nothing is shown,
            // and neither Close nor OnClose happens.
            if (AllowSkip && !string.IsNullOrEmpty(SkipId) && SettingsProvider.UISettings.TryGetValue(SkipId, out shouldSkip) && shouldSkip) {
                if (OkCommand != null) OkCommand.Execute(OkCommandParameter);
                return false;
            }

            if (ParentWindow == null) {
                ParentWindow = WindowManager.GetFocusedWindow() ?? WindowManager.CurrentWindow;
            }
            ParentWindow.ShowDialog(this);
            return true;
        }

        /// <summary>
        /// Call this method for dialogs that are of the modal Ok/Cancel type.
        /// Shows the dialog and then blocks until a user action closes the dialog.
        /// </summary>
        public virtual async Task ShowDialogAsync() {
            // Show returns false when the dialog is skipped, so there is nothing to wait for. The
            // event is reset to clear a Set left over from an earlier close, and WaitOne runs on a
            // pool thread so the UI thread stays free to process the user's click.
            if (Show() && dialogWaiter != null) {
                dialogWaiter.Reset();
                await Task.Run(() => dialogWaiter.WaitOne());
            }
        }

        /// <summary>
        /// Closes the Dialog
        /// </summary>
        public void Close() {
            // The steps run in this order: remove the dialog from its window, notify OnClose
            // handlers, then release waiters. As a result, the handlers have run before the
            // awaiting caller wakes.
            if (ParentWindow != null) {
                ParentWindow.RemoveDialog(this);
            }
            if (OnClose != null) {
                OnClose(this, EventArgs.Empty);
            }
            if (IsDialogWaiterValid()) {
                dialogWaiter.Set();
            }
        }

        #endregion
        #region Properties: Dependency Property CLR Wrappers
        public Brush ContentBackground {
            get { return (Brush)GetValue(ContentBackgroundProperty); }
            set { SetValue(ContentBackgroundProperty, value); }
        }
        #endregion
        #region Other Methods

        protected virtual void OkButton_Click(object sender, RoutedEventArgs e) {
            // The dialog hides at once, before the command runs. The skip choice is stored and
            // saved before OkCommand executes, so it persists even if the command throws. The
            // value stored is the nullable IsChecked.
            Visibility = Visibility.Collapsed;
            if (AllowSkip && !string.IsNullOrEmpty(SkipId)) {
                SettingsProvider.UISettings[SkipId] = SkipCheckBox.IsChecked;
                SettingsProvider.UISettings.Save();
            }
            if (OkCommand != null) OkCommand.Execute(OkCommandParameter);
            Close();
        }

        protected virtual void CancelButton_Click(object sender, RoutedEventArgs e) {
            // Here Close runs before CancelCommand, which receives a null parameter. OK does the
            // opposite, running its command before Close.
            Close();
            if (CancelCommand != null) CancelCommand.Execute(null);
        }

        /// <summary>
        /// Each concrete dialog names the analytics page it belongs to.
        /// </summary>
        protected abstract AnalyticsPage Page { get; }

        /// <summary>
        /// Does nothing until the template has supplied an OK button.
        /// </summary>
        protected void FocusOkButton() {
            if (okButton != null) okButton.Focus();
        }
        #endregion
        #region Callbacks
        #region Dependency Callbacks
        /// <summary>
        /// Gives the close button the same effect as Cancel: close first, then run CancelCommand.
        /// </summary>
        private void ExecuteCloseCommmand() {
            Close();
            if (CancelCommand != null) CancelCommand.Execute(null);
        }
        #endregion
        #region Event Handlers

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs) {
            // When DefaultFocusOkButton is set, the OK button takes focus so Enter triggers it;
            // otherwise the dialog itself takes focus.
            if (DefaultFocusOkButton && okButton != null) {
                FocusOkButton();
            }
            else {
                Focus();
            }
        }

        /// <summary>
        /// When the dialog is unloaded without Close, OnClose is not raised and the parent window
        /// is not asked to remove it; only awaiting callers are released.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs) {
            // Releases any caller still awaiting; the event stays open so a later show can reset it.
            if (IsDialogWaiterValid()) dialogWaiter.Set();
        }

        private void ContentContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            e.Handled = true;
        }

        private void Overlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // A non-sticky dialog closed this way does not run CancelCommand, unlike the close
            // button.
            if (!IsSticky) {
                Close();
            }
        }
        #endregion
        #endregion
    }
}
