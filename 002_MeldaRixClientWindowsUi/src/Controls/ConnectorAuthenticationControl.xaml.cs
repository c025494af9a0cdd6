/*
 * Collects credentials for a connector host in a WPF control, either through a password box bound
 * to a view model or through an embedded browser sign-in page. Initialize must run after
 * construction: it loads the view model with the host and headers, makes it the DataContext, wires
 * the OK and Cancel commands, and subscribes to view model events. Finishing and cancelling each
 * raise a public event and then detach the control's view model subscriptions. In forms mode the
 * control watches browser navigations for the token URL and hands that URL to the view model to
 * complete sign-in.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Commands;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Messages;

namespace MeldaRix.Client.Windows.Ui.Controls;
public partial class ConnectorAuthenticationControl : UserControl
{
    public ConnectorAuthenticationControl()
    {
        InitializeComponent();
    }

    public void Initialize(Uri hostUri, IEnumerable<AuthenticationHeader> headers)
    {
        var viewModel = Ioc.ViewModelService.UserAuthentication;
        // The view model is loaded before it becomes the DataContext, so bindings first see it
        // with the host and headers already applied.
        viewModel.Load(hostUri, headers);
        ViewModel = viewModel;

        CancelCommand = new RelayCommand(OnAuthenticationCancelled);
        // OK reuses the view model's own command, so the Enter key and the sign-in button run the
        // same credential logic.
        OkCommand = ViewModel.AddCredentialsCommand;
        // Removed again in ClearEventHandlers; until then each change re-evaluates the sign-in
        // button's enabled state.
        ViewModel.AddCredentialsCommand.CanExecuteChanged += OnCanExecuteChanged;

        ViewModel.AuthenticationFinished += OnAuthenticationFinished;
        // PasswordBox.Password is not a dependency property and cannot be bound, so each change is
        // copied into the view model by hand.
        PasswordBox.PasswordChanged += (sender, args) => ViewModel.Password = PasswordBox.Password;

        PasswordBox.KeyUp += (sender, args) =>
        {
            // Enter submits only when the command allows it, matching the button's enabled state.
            if (args.Key.IsEnter() && OkCommand.CanExecute(null))
            {
                OkCommand.Execute(null);
            }
        };

        // Forms mode hides the basic fields and the OK button, so completion arrives only through
        // the Navigating handler.
        if (viewModel.RequireFormsAuth)
        {
            HasOkButton = false;
            BasicAuthControl.Visibility = Visibility.Collapsed;
            FormsAuthControl.Visibility = Visibility.Visible;
            FormsAuthControl.Navigating += FormsAuthControl_Navigating;
            FormsAuthControl.Navigate(viewModel.FormsAuthUrl);
        }
    }

    /// <summary>
    /// Watches the sign-in page's navigations for the token URL. Scheme, host, port and AbsolutePath
    /// are compared, so a different query or fragment still matches. Any other navigation passes through.
    /// </summary>
    private async void FormsAuthControl_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
    {
        // Without a token URL, every navigation passes through untouched.
        if (ViewModel?.FormsTokenUrl == null)
        {
            return;
        }

        if (e.Uri.AbsolutePath != ViewModel.FormsTokenUrl.AbsolutePath
            || Uri.Compare(e.Uri, ViewModel.FormsTokenUrl, UriComponents.SchemeAndServer,
                UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return;
        }

        // Cancelling stops the browser from loading the token URL, and the browser stays hidden
        // while the view model finishes.
        e.Cancel = true;
        FormsAuthControl.Visibility = Visibility.Collapsed;

        var credentialsResult = await ViewModel.TryCompleteFormsAuthenticationAsync(e.Uri);

        // Statuses other than the three below leave the browser collapsed and raise no event.
        switch (credentialsResult.Status)
        {
            case FormsAuthStatus.Success:
                // AuthenticationComplete is raised here with null event args.
                OnAuthenticationFinished(this, null);
                break;
            case FormsAuthStatus.UsernameConflictsWithLocal:
            case FormsAuthStatus.UsernameConflictsWithSession:
                // A username conflict is handled as a cancellation before the error message is
                // shown.
                OnAuthenticationCancelled();
                new MessageWindow(AppResources.Message_ConnectorAuthError).Show();
                break;
        }
    }

    public event EventHandler<EventArgs> AuthenticationComplete;
    public event EventHandler<EventArgs> AuthenticationCancelled;

    public UserAuthenticationViewModel ViewModel
    {
        // Reads the view model back from DataContext, which is where Initialize stores it.
        get => (UserAuthenticationViewModel)DataContext;
        set => DataContext = value;
    }

    protected void OnAuthenticationCancelled()
    {
        ViewModel.Cancel();
        AuthenticationCancelled?.Invoke(this, new EventArgs());
        // Handlers are detached only after subscribers have run, so later view model events no
        // longer reach this control.
        ClearEventHandlers();
    }

    protected void OnAuthenticationFinished(object sender, EventArgs args)
    {
        AuthenticationComplete?.Invoke(this, args);
        ClearEventHandlers();
    }

    protected void OnCanExecuteChanged(object sender, EventArgs args)
    {
        SignInButton.IsEnabled = ViewModel.AddCredentialsCommand.CanExecute();
    }
    
    private void ClearEventHandlers()
    {
        ViewModel.AuthenticationFinished -= OnAuthenticationFinished;
        // AuthenticationFinished is always unsubscribed; CanExecuteChanged is unsubscribed only
        // when the command is present.
        if (ViewModel.AddCredentialsCommand != null)
        {
            ViewModel.AddCredentialsCommand.CanExecuteChanged -= OnCanExecuteChanged;
        }
    }
    
    /// <summary>
    /// These dependency properties let the control's XAML bind its buttons and labels to whichever
    /// commands and texts are set.
    /// </summary>
    public static readonly DependencyProperty OkCommandProperty = DependencyProperty.Register("OkCommand",
                typeof(ICommand), typeof(ConnectorAuthenticationControl));

    public ICommand OkCommand
    {
        get => (ICommand)GetValue(OkCommandProperty);
        set => SetValue(OkCommandProperty, value);
    }

    public static readonly DependencyProperty OkCommandParameterProperty = DependencyProperty.Register("OkCommandParameter",
                typeof(object), typeof(ConnectorAuthenticationControl));

    public object OkCommandParameter
    {
        get => GetValue(OkCommandParameterProperty);
        set => SetValue(OkCommandParameterProperty, value);
    }

    /// <summary>
    /// Without an explicit value, the button text comes from AppResources.Ok.
    /// </summary>
    public static readonly DependencyProperty OkCommandTextProperty = DependencyProperty.Register("OkCommandText",
                typeof(string), typeof(ConnectorAuthenticationControl), new PropertyMetadata(AppResources.Ok));

    public string OkCommandText
    {
        get => (string)GetValue(OkCommandTextProperty);
        set => SetValue(OkCommandTextProperty, value);
    }

    public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register("CancelCommand",
                typeof(ICommand), typeof(ConnectorAuthenticationControl));

    public ICommand CancelCommand
    {
        get => (ICommand)GetValue(CancelCommandProperty);
        set => SetValue(CancelCommandProperty, value);
    }

    public static readonly DependencyProperty CancelCommandTextProperty = DependencyProperty.Register("CancelCommandText",
                typeof(string), typeof(ConnectorAuthenticationControl), new PropertyMetadata(AppResources.Cancel));

    public string CancelCommandText
    {
        get => (string)GetValue(CancelCommandTextProperty);
        set => SetValue(CancelCommandTextProperty, value);
    }

    /// <summary>
    /// Defaults to false, and forms mode also sets it to false explicitly.
    /// </summary>
    public static readonly DependencyProperty HasOkButtonProperty = DependencyProperty.Register("HasOkButton",
                typeof(bool), typeof(ConnectorAuthenticationControl), new PropertyMetadata(false));

    public bool HasOkButton
    {
        get => (bool)GetValue(HasOkButtonProperty);
        set => SetValue(HasOkButtonProperty, value);
    }

    public static readonly DependencyProperty ShowTitleProperty = DependencyProperty.Register("ShowTitle",
                typeof(bool), typeof(ConnectorAuthenticationControl), new PropertyMetadata(false));

    public bool ShowTitle
    {
        get => (bool)GetValue(ShowTitleProperty);
        set => SetValue(ShowTitleProperty, value);
    }

    /// <summary>
    /// Has no default value, so it stays null until it is set.
    /// </summary>
    public static readonly DependencyProperty ConnectorNameProperty = DependencyProperty.Register("ConnectorName",
                typeof(string), typeof(ConnectorAuthenticationControl));

    public string ConnectorName
    {
        get => (string)GetValue(ConnectorNameProperty);
        set => SetValue(ConnectorNameProperty, value);
    }
}
