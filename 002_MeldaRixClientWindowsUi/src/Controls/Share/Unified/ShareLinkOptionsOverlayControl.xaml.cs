/*
 * Overlay control for link options; its code only loads the XAML-defined content.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified {
	public partial class ShareLinkOptionsOverlayControl: UserControl {	
		public ShareLinkOptionsOverlayControl() {
			InitializeComponent();
		}
	}
}
