/*
 * Event data for a selection change about to happen: a fixed snapshot of the old selection and the
 * new selection list as passed in.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class PreviewSelectionChangedEventArgs
    {
        private readonly IReadOnlyList<object> oldList;
        private readonly IList newList;

        public PreviewSelectionChangedEventArgs(IList oldList, IList newList)
        {
            // Copies the old items into a read-only list, so later changes to the source list do
            // not alter it; OfType<object> also leaves out null entries.
            this.oldList = new ReadOnlyCollection<object>(oldList.OfType<object>().ToList());
            // Only the reference is kept, so later changes to the passed list show through
            // NewList.
            this.newList = newList;
        }
        public IReadOnlyList<object> OldList => this.oldList;
        public IList NewList => this.newList;
    }
}
