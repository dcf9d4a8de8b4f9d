/*
 * Supplies fixed default preference values. All of them are constants or a resource string, except
 * UseGatewayIPAddress, which follows whether the platform supports using the default gateway.
 */
using HeadExtension.Core.Properties;

namespace HeadExtension.Core.Services
{
    public class DefaultPreferences : IDefaultPreferences, IPreferences
    {
        private readonly IPlatform _platform;

        public DefaultPreferences(IPlatform platform)
        {
            _platform = platform;
        }

        public string DeviceName => Resources.DefaultDeviceName;

        public int InactivityTimeout => 30;

        public string RadioIPAddress => "192.168.1.1";

        public bool UseSpeakerphone => true;

        public bool UseGatewayIPAddress => _platform.SupportsUseDefaultGateway;

        public bool BackgroundOperationEnabled => true;

        public bool SilentMode => false;
    }
}
