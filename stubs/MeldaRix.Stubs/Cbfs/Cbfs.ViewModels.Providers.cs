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
            ioc.Register<IFuseSettingsViewModel, FuseSettingsViewModel>();
        }
    }
}
