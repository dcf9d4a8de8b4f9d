// Stands in for Xamarin.Essentials.Permissions: the microphone is granted unless the host withholds it.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        // The served enum's values, which RemoteApp.Forms compiled in.
        Denied = 1,
        Granted = 3
    }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() =>
            Task.FromResult(HostEnvironment.MicrophoneWithheld ? PermissionStatus.Denied : PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<TPermission>() => CheckStatusAsync<TPermission>();

        public class Microphone
        {
        }
    }
}
