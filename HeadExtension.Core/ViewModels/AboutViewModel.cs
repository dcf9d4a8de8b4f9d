/*
 * Exposes a version label for an about view, built from a resource prefix and the version reported
 * by the injected app info service.
 */
using System;
using HeadExtension.Core.Services;

namespace HeadExtension.Core.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        private readonly IAppInfoService _appInfoService;
 
        public AboutViewModel(IAppInfoService appInfoService,INavigationService navigationService) : 
            base(navigationService)
        {
            _appInfoService = appInfoService;
        }

        /// <summary>
        /// Rebuilt on each read, joined by one space: prefix P and version V give "P V".
        /// </summary>
        public string  Version => 
            HeadExtension.Core.Properties.Resources.Version + " " +_appInfoService.Version;
    }
}
