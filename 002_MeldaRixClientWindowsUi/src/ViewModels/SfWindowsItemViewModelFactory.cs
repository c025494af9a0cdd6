/*
 * Wraps a supplied delegate so callers can request a view model for a file-system item.
 * GetInstance simply invokes that delegate with the item and returns whatever it builds.
 */
using MeldaRix.Client.Windows.Models.App;
using System;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class SfWindowsItemViewModelFactory : ISfWindowsItemViewModelFactory
    {
        private readonly Func<IFileSystemItemBase, SfWindowsItemViewModel> factory;

        public SfWindowsItemViewModelFactory(Func<IFileSystemItemBase, SfWindowsItemViewModel> suppliedFactory)
        {
            factory = suppliedFactory;
        }

        public SfWindowsItemViewModel GetInstance(IFileSystemItemBase item)
        {
            var viewModel = factory(item);
            return viewModel;
        }
    }
}
