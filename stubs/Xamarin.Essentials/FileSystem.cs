// Stands in for Xamarin.Essentials.FileSystem: the app's folders under the host's data folder.
namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string AppDataDirectory => HostEnvironment.Folder("files");

        public static string CacheDirectory => HostEnvironment.Folder("cache");
    }
}
