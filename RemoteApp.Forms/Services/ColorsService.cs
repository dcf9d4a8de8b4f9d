using Xamarin.Forms;
using HeadExtension.Core.Services;

namespace RemoteApp.Forms.Services
{
    /// <summary>
    /// Each colour is read from the application resource dictionary on every access, so
    /// Application.Current must exist first.
    /// </summary>
    public class ColorsService : IColorsService
    {
        /// <summary>
        /// A missing key throws, and a value that is not a Xamarin.Forms Color fails the cast. The
        /// cast goes through the Forms Color to reach System.Drawing.Color.
        /// </summary>
        public System.Drawing.Color EmergencyLight => (System.Drawing.Color)(Color)Application.Current.Resources["EmergencyLight"];
        public System.Drawing.Color EmergencyDark => (System.Drawing.Color)(Color)Application.Current.Resources["EmergencyDark"];
        public System.Drawing.Color LightGrey => (System.Drawing.Color)(Color)Application.Current.Resources["LightGrey"];
        public System.Drawing.Color DarkGrey => (System.Drawing.Color)(Color)Application.Current.Resources["DarkGrey"];
        public System.Drawing.Color LightBlue => (System.Drawing.Color)(Color)Application.Current.Resources["LightBlue"];
        public System.Drawing.Color DarkBlue => (System.Drawing.Color)(Color)Application.Current.Resources["DarkBlue"];
        public System.Drawing.Color LightRed => (System.Drawing.Color)(Color)Application.Current.Resources["LightRed"];
        public System.Drawing.Color DarkRed => (System.Drawing.Color)(Color)Application.Current.Resources["DarkRed"];

        public System.Drawing.Color LightGreen => (System.Drawing.Color)(Color)Application.Current.Resources["LightGreen"];
        public System.Drawing.Color DarkGreen => (System.Drawing.Color)(Color)Application.Current.Resources["DarkGreen"];

        public System.Drawing.Color Orange => (System.Drawing.Color)(Color)Application.Current.Resources["Orange"];
    }
}
