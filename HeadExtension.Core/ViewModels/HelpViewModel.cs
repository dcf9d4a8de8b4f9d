/*
 * Exposes the injected platform service to the help view through a read-only property.
 */
using HeadExtension.Core.Services;

namespace HeadExtension.Core.ViewModels
{
    public class HelpViewModel : BaseViewModel
    {
        public IPlatform Platform { get; private set; }

        public HelpViewModel(INavigationService navigationService, IPlatform platform) : base(navigationService)
        {
            Platform = platform;
        }
    }
}
