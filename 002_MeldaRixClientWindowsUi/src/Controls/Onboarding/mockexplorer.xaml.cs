/*
 * A markup-defined user control whose constructor only runs InitializeComponent to build it.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace MeldaRix.Client.Windows.Ui.Controls.Onboarding
{
	public partial class MockExplorer : UserControl
	{
		public MockExplorer()
		{
			this.InitializeComponent();
		}
	}
}
