// Stands in for Xamarin.Essentials.AppInfo: name and version of the running host program.
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static string Name => Assembly.GetEntryAssembly()?.GetName().Name;

        public static string VersionString => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
    }
}
