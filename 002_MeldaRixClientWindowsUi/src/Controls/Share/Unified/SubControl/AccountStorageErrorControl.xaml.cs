/*
 * Forwards a left mouse press on an element to the AccountStorageErrorViewModel's
 * open-recover-folder action. Nothing happens when DataContext is any other type.
 */
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl {
	public partial class AccountStorageErrorControl: UserControl {
		public AccountStorageErrorControl() {
			InitializeComponent();
		}

		private void UIElement_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			(this.DataContext as AccountStorageErrorViewModel)?.ExecuteOpenRecoverFolderCommand();
		}
	}
}
