/*
 * Reports the running app's version as tracked by Xamarin.Essentials version tracking.
 */
using Xamarin.Essentials;
using HeadExtension.Core.Services;

namespace RemoteApp.Forms.Services
{
    public class AppInfoService : IAppInfoService
    {
        public string Version => VersionTracking.CurrentVersion;
    }
}
