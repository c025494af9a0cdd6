/*
 * Shows a one- or two-line message with optional OK and Cancel buttons, and lets callers attach a
 * command to each button. Button labels and visibility are dependency properties; changing
 * HasOkButton or HasCancelButton shows or collapses the matching button through its change
 * callback. A click first tries to set DialogResult, so a ShowDialog caller learns which button
 * was pressed. It then runs that button's command with a null parameter and closes the window.
 * When the window is shown non-modally, setting DialogResult fails quietly and only the command
 * and close take effect.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class MessageWindow
    {
        public static readonly DependencyProperty TitleTextProperty =
            DependencyProperty.Register(nameof(TitleText), typeof(string), typeof(MessageWindow), new PropertyMetadata(null));
        public static readonly DependencyProperty OkCommandProperty =
            DependencyProperty.Register(nameof(OkCommand), typeof(ICommand), typeof(MessageWindow), new PropertyMetadata(null));
        public static readonly DependencyProperty OkCommandTextProperty =
            DependencyProperty.Register(nameof(OkCommandText), typeof(string), typeof(MessageWindow), new PropertyMetadata(AppResources.Ok));
        public static readonly DependencyProperty HasOkButtonProperty =
            DependencyProperty.Register(nameof(HasOkButton), typeof(bool), typeof(MessageWindow), new PropertyMetadata(true, HsaOkButtonChangedCallback));
        public static readonly DependencyProperty CancelCommandProperty =
            DependencyProperty.Register(nameof(CancelCommand), typeof(ICommand), typeof(MessageWindow), new PropertyMetadata(null));
        public static readonly DependencyProperty CancelCommandTextProperty =
            DependencyProperty.Register(nameof(CancelCommandText), typeof(string), typeof(MessageWindow), new PropertyMetadata(AppResources.Cancel));
        public static readonly DependencyProperty HasCancelButtonProperty =
            DependencyProperty.Register(nameof(HasCancelButton), typeof(bool), typeof(MessageWindow), new PropertyMetadata(true, HsaCancelButtonChangedCallback));

        /// <summary>
        /// Single-line form: the null second line is collapsed by the other constructor.
        /// </summary>
        public MessageWindow(string message) : this(message, null)
        {
        }

        public MessageWindow(string message, string message2)
        {
            InitializeComponent();
            Name = nameof(MessageWindow);
            Loaded += MessageWindow_Loaded;
            MessageText.Text = message;
            MessageLine2Text.Text = message2;
            // Both null and empty collapse the second line, so it takes no space and a one-line
            // message leaves no gap below it.
            MessageLine2Text.Visibility = string.IsNullOrEmpty(message2) ? Visibility.Collapsed : Visibility.Visible;
            WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        }

        private void MessageWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            // Turning Topmost on and then off brings the window above other windows once, without
            // leaving it pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        protected override Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.None;

        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        public ICommand OkCommand
        {
            get { return (ICommand)GetValue(OkCommandProperty); }
            set { SetValue(OkCommandProperty, value); }
        }

        public string OkCommandText
        {
            get { return (string)GetValue(OkCommandTextProperty); }
            set { SetValue(OkCommandTextProperty, value); }
        }

        public bool HasOkButton
        {
            get { return (bool)GetValue(HasOkButtonProperty); }
            set { SetValue(HasOkButtonProperty, value); }
        }

        /// <summary>
        /// Maps the new bool to Visible or Collapsed; Collapsed also frees the button's space in
        /// the layout.
        /// </summary>
        private static void HsaOkButtonChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs args)
        {
            var messageWindow = (MessageWindow) dependencyObject;
            if ((bool) args.NewValue)
            {
                messageWindow.OkButton.Visibility = Visibility.Visible;
            }
            else
            {
                messageWindow.OkButton.Visibility = Visibility.Collapsed;
            }
        }

        public ICommand CancelCommand
        {
            get { return (ICommand)GetValue(CancelCommandProperty); }
            set { SetValue(CancelCommandProperty, value); }
        }

        public string CancelCommandText
        {
            get { return (string)GetValue(CancelCommandTextProperty); }
            set { SetValue(CancelCommandTextProperty, value); }
        }

        public bool HasCancelButton
        {
            get { return (bool)GetValue(HasCancelButtonProperty); }
            set { SetValue(HasCancelButtonProperty, value); }
        }

        /// <summary>
        /// Same mapping as the OK callback, applied to CancelButton.
        /// </summary>
        private static void HsaCancelButtonChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs args)
        {
            var messageWindow = (MessageWindow) dependencyObject;
            if ((bool) args.NewValue)
            {
                messageWindow.CancelButton.Visibility = Visibility.Visible;
            }
            else
            {
                messageWindow.CancelButton.Visibility = Visibility.Collapsed;
            }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The result is set before the command runs. If OkCommand is null, only the result and
            // the close happen.
            TrySetDialogResult(true);
            OkCommand?.Execute(null);
            Close();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Mirror of the OK path: false marks cancellation for a modal caller before
            // CancelCommand runs.
            TrySetDialogResult(false);
            CancelCommand?.Execute(null);
            Close();
        }

        /// <summary>
        /// Catches only InvalidOperationException and leaves DialogResult unset; any other
        /// exception still propagates to the click handler.
        /// </summary>
        private void TrySetDialogResult(bool result)
        {
            try
            {
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // This happens if the window hasn't been shown using ShowDialog() yet, so we can't set DialogResult
            }
        }
    }
}
