/*
 * Carries the drag arguments, plus an Ignore flag that handlers can set.
 */
using System;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class ShowRowDragEffectsEventArgs : EventArgs
    {
        public DragEventArgs DragArgs { get; set; }
        public bool Ignore { get; set; }

        public ShowRowDragEffectsEventArgs(DragEventArgs dragArgs)
        {
            DragArgs = dragArgs;
        }
    }
}
