using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Windows.Request.Unified
{
    public abstract class RequestWindow : BaseWindow
    {
        public bool ManuallyPositioning { get; set; }

        protected RequestWindow()
        {
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

            MaxHeight = SystemParameters.WorkArea.Height;  // Reset to work area size , in case the screen size was changed to a lesser size
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (!ManuallyPositioning && sizeInfo.HeightChanged)
            {
                // Moving Top by half the height change keeps the vertical centre fixed. For
                // example, growing from 400 to 600 moves Top up by 100.
                Top += (sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height) / 2;
            }
        }
    }
}
