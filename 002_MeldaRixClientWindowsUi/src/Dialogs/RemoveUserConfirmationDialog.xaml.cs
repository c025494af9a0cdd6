using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

using MeldaRix.Client.Core.Services.Analytics;

using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Dialogs
{
	/// <summary>
	/// The confirmation dialog to show when the selected users are going be removed from permissions
	/// </summary>
	public partial class RemoveUserConfirmationDialog : ModalDialog
	{
		/// <summary>
		/// Constructs a new instance of the Remove User Confirmation dialog
		/// </summary>
		/// <param name="users">The users to be removed via the currently opened dialog</param>
		public RemoveUserConfirmationDialog(IEnumerable<AccessControlViewModel> users)
			: base(null)
		{
			InitializeComponent();

			// The caller's sequence is copied once into an observable collection, so later changes
			// to it do not reach the list shown.
			Users = new ObservableCollection<AccessControlViewModel>(users);
			// The XAML binds the ListBox straight to the data context, so the collection itself
			// must be the context.
			DataContext = Users;

			HasOkButton = true;
			HasCancelButton = true;

			OkCommandText = AppResources.Remove;
			Title = AppResources.Message_RemoveUserConfirmation;

			// With skipping allowed, the user can tick the box and the dialog will not be asked
			// again under this skip id.
			AllowSkip = true;
			SkipId = FolderPermissionsRemoveUserConfirmationSkipId;
		}

		/// <inheritdoc />
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// The checkbox exists only once the template is applied, so its text is set here
			// rather than in the constructor.
			SkipCheckBox.Content = AppResources.Confirmation_DontAskAgain;
		}

		/// <summary>
		/// Gets the user to be removed
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Bound to a View")]
		public ObservableCollection<AccessControlViewModel> Users { get; private set; }

		/// <inheritdoc />
		protected override AnalyticsPage Page
		{
			get { return AnalyticsPage.None; }
		}

	}
}
