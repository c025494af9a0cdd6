/*
 * Message holding one SfWindowsItemViewModel, set once through a readonly field in the
 * constructor.
 */
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class AddPeopleToFolderStartMessage
    {
        public readonly SfWindowsItemViewModel ViewModel;

        public AddPeopleToFolderStartMessage(SfWindowsItemViewModel viewModel)
        {
            ViewModel = viewModel;
        }
    }
}
