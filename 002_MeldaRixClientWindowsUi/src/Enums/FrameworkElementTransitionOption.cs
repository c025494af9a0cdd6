using System.Windows.Threading;

namespace MeldaRix.Client.Windows.Ui.Enums
{
    public enum FrameworkElementTransitionOption
    {

        /// <summary>
        /// Display alternative content using a fade transition animation. Best for transitions between elements of similar size.
        /// </summary>
        Crossfade,

        /// <summary>
        /// Display alternative content by pushing it in from the left edge of the screen towards the right edge. A full screen wipe that will cover the content of the "old" element. Best for full screen wipes.
        /// </summary>
        PushFromLeftToRight,

        /// <summary>
        /// Display alternative content by pushing it in from the right edge of the screen towards the left edge. A full screen wipe that will cover the content of the "old" element. Best for full screen wipes.
        /// </summary>
        PushFromRightToLeft,

        /// <summary>
        /// Display alternative content by pushing it in from the top of the screen towards the bottom. A full screen wipe that will cover the content of the "old" element. Best for full screen wipes.
        /// </summary>
        PushFromTopToBottom,

        /// <summary>
        /// Display alternative content by pushing it in from the bottom of the screen towards the top. A full screen wipe that will cover the content of the "old" element. Best for full screen wipes.
        /// </summary>
        PushFromBottomToTop
    }
}
