// Stand-in for the product's sync engine (MeldaRix.Client.Windows.Cbfs.ViewModels: view-model registration), which is not in this repo.
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Cbfs.ViewModels
{
    /// <summary>Registers the drive's view models.</summary>
    public class FuseViewModelProvider : IViewModelProvider
    {
        public void RegisterViewModels(SimpleIoc ioc)
        {
            // The default mount point is the drive's first one; the content copies are the file content service's.
            ioc.Register<IFuseSettingsViewModel>(() => new FuseSettingsViewModel(
                System.Linq.Enumerable.First(ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Mount.IMountPointService>().GetMountPoints()).LocalDirectory,
                ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Content.IFileContentService>()));
        }
    }
}
