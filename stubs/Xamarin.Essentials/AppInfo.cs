// Stands in for Xamarin.Essentials.AppInfo: the name of the running host program.
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static string Name => Assembly.GetEntryAssembly()?.GetName().Name;
    }
}
