/*
 * Reports fixed Android capabilities to shared code, including the base URL for bundled assets.
 */
using HeadExtension.Core.Services;

namespace RemoteApp.Forms.Droid.Services
{
    public class PlatformAndroid : IPlatform
    {

        public bool IsReflectionEmitSupported => true;

        public bool SupportsUseDefaultGateway => true;
        public string BaseResourceURL => "file:///android_asset/";
    }
}
