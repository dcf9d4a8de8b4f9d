// Stands in for the phone's side of Xamarin.Essentials: the settings the desktop host (stubs/Host) gives the
// stand-in at start (data folder, microphone permission, UI thread).
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("Host")]

namespace Xamarin.Essentials
{
    internal static class HostEnvironment
    {
        /// <summary>
        /// The app's private folder: preferences, files and cache live under it.
        /// </summary>
        public static string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "remoteapp-host");

        public static bool MicrophoneWithheld { get; set; }

        public static SynchronizationContext MainThreadContext { get; set; }

        public static Thread MainThread { get; set; }

        internal static string Folder(string name)
        {
            var path = Path.Combine(DataDirectory, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
