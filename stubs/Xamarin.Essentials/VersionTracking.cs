// Stands in for Xamarin.Essentials.VersionTracking: the current version is the app's version.
namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        public static void Track()
        {
        }

        public static string CurrentVersion => AppInfo.VersionString;
    }
}
