/*
 * Exposes named colors from the running application's resource dictionary as System.Drawing
 * colors. Each property looks up its key every time it is read, so a resource replaced at runtime
 * is seen on the next read.
 */
using Xamarin.Forms;
using HeadExtension.Core.Services;

namespace RemoteApp.Forms.Services
{
    public class ColorsService : IColorsService
    {
        /// <summary>
        /// A missing key throws, and a value that is not a Xamarin.Forms Color fails the cast. The
        /// Forms Color converts to System.Drawing.Color.
        /// </summary>
        public System.Drawing.Color EmergencyLight => (Color)Application.Current.Resources["EmergencyLight"];
        /// <summary>
        /// Each property below repeats the same lookup with its own key, and the key must match the
        /// resource name exactly.
        /// </summary>
        public System.Drawing.Color EmergencyDark => (Color)Application.Current.Resources["EmergencyDark"];
        public System.Drawing.Color LightGrey => (Color)Application.Current.Resources["LightGrey"];
        public System.Drawing.Color DarkGrey => (Color)Application.Current.Resources["DarkGrey"];
        public System.Drawing.Color LightBlue => (Color)Application.Current.Resources["LightBlue"];
        public System.Drawing.Color DarkBlue => (Color)Application.Current.Resources["DarkBlue"];
        public System.Drawing.Color LightRed => (Color)Application.Current.Resources["LightRed"];
        public System.Drawing.Color DarkRed => (Color)Application.Current.Resources["DarkRed"];

        public System.Drawing.Color LightGreen => (Color)Application.Current.Resources["LightGreen"];
        public System.Drawing.Color DarkGreen => (Color)Application.Current.Resources["DarkGreen"];

        /// <summary>
        /// Orange is a single color, unlike the light and dark pairs above.
        /// </summary>
        public System.Drawing.Color Orange => (Color)Application.Current.Resources["Orange"];
    }
}
