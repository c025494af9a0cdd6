/*
 * Overlay control whose code only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified {
	public partial class ShareEmailOptionsOverlayControl: UserControl {
		public ShareEmailOptionsOverlayControl() {
			InitializeComponent();
		}
	}
}
