/*
 * Pairs a main button, set as the control's XAML content, with a popup of command bar elements
 * that the template supplies under the name SubCommandPopup. OnApplyTemplate finds the popup,
 * makes this control its data context and wires the button's Click to open it. SubCommands is a
 * read-only dependency property filled with a collection in the constructor. Every change to that
 * collection raises PropertyChanged for HasSubCommands so bindings on it refresh.
 */
using MeldaRix.Client.Core.Extensions;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A control that shows a main button which opens a popup listing sub-commands
    /// </summary>
    [ContentProperty("MainButton")]
    public class ButtonWithOptions : Control, AutoNotifier.IAutoNotifier
    {
        #region Dependency Properties
        /// <summary>
        /// <see cref="DependencyProperty"/> for the main <see cref="MainButton"/> of an instance of <see cref="ButtonWithOptions"/>
        /// </summary>
        public static readonly DependencyProperty MainButtonProperty = DependencyProperty.Register("MainButton", typeof(Button), typeof(ButtonWithOptions), new PropertyMetadata(null));
        /// <summary>
        /// The key stays private, so only this class and its subclasses, through the protected
        /// setter, can replace the collection; outside code can only add to or remove from it.
        /// </summary>
        private static readonly DependencyPropertyKey SubCommandsAuthKey = DependencyProperty.RegisterReadOnly("SubCommands", typeof(ObservableCollection<ICommandBarElement>), typeof(ButtonWithOptions), new FrameworkPropertyMetadata());
        /// <summary>
        /// <see cref="DependencyProperty"/> for the main <see cref="SubCommands"/> of an instance of <see cref="ButtonWithOptions"/>
        /// </summary>
        public static readonly DependencyProperty SubCommandsProperty = SubCommandsAuthKey.DependencyProperty;
        #endregion

        #region Private Fields

        protected Popup SubCommandPopup;
        #endregion

        public Popup PopupMenu => SubCommandPopup;

        #region Constructors
        public ButtonWithOptions()
        {
            // Created per instance here rather than as a metadata default, which every instance
            // would share.
            SubCommands = new ObservableCollection<ICommandBarElement>();
            SubCommands.CollectionChanged += SubCommands_CollectionChanged;
        }
        #endregion

        #region Methods
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            SubCommandPopup = GetTemplateChild("SubCommandPopup") as Popup;
            if (SubCommandPopup != null)
            {
                // Bindings inside the popup then resolve against this control.
                SubCommandPopup.DataContext = this;
            }
            // Click is wired only here, so MainButton has to be set before the template is
            // applied.
            if (MainButton != null)
            {
                MainButton.Click += MainButton_Click;
            }
        }
        #endregion

        #region Event Handlers
        private void SubCommands_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasSubCommands));
        }

        private void MainButton_Click(object sender, RoutedEventArgs e)
        {
            SubCommandPopup.IsOpen = true;
        }
        #endregion

        #region Public Properties
        public bool HasSubCommands
        {
            get
            {
                // Negates the IsNullOrEmpty check on SubCommands; the collection handler above
                // keeps bindings on it current.
                return !SubCommands.IsNullOrEmpty();
            }
        }

        /// <summary>
        /// The <see cref="Button"/> that opens the sub-command popup
        /// </summary>
        public Button MainButton
        {
            get { return (Button)GetValue(MainButtonProperty); }
            set { SetValue(MainButtonProperty, value); }
        }

        public ObservableCollection<ICommandBarElement> SubCommands
        {
            get { return (ObservableCollection<ICommandBarElement>)GetValue(SubCommandsProperty); }
            protected set
            {
                SetValue(SubCommandsAuthKey, value);
            }
        }
        #endregion

        #region AutoNotifier Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Passing null, the default, signals in the standard way that all properties may have
        /// changed.
        /// </summary>
        public void OnPropertyChanged(string name = null)
        {
            // if there are any listeners, fire the event
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        #endregion

    }
}
