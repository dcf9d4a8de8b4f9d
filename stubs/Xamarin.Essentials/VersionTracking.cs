// Stands in for Xamarin.Essentials.VersionTracking: the current version is the running host program's version.
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        public static void Track()
        {
        }

        public static string CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
    }
}
