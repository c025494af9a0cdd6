// Stand-in for the product's shared view-model library (MeldaRix.Client.ViewModels: view-model registration), which is not in this repo.
using GalaSoft.MvvmLight.Ioc;

namespace MeldaRix.Client.ViewModels
{
    /// <summary>Registers a set of view models with the container.</summary>
    public interface IViewModelProvider
    {
        void RegisterViewModels(SimpleIoc ioc);
    }

    /// <summary>
    /// Registers the shared view models; a client's own provider, run after this one, may replace them
    /// with its variants.
    /// </summary>
    public class ViewModelProvider : IViewModelProvider
    {
        public void RegisterViewModels(SimpleIoc ioc)
        {
            ioc.Register<AboutViewModel>();
            ioc.Register<AddToFolderViewModel>();
            ioc.Register<AddressBookViewModel>();
            ioc.Register<SettingsViewModel>();
            ioc.Register<AccessControlViewModel>();
            ioc.Register<UserAuthenticationViewModel>();
        }
    }
}
