using Xamarin.Forms;

namespace RemoteApp.Forms.Views
{
    /// <summary>
    /// Carries the tint colour to the platform effect exported as "Garteno.TintImage", which reads
    /// it once when attached.
    /// </summary>
    public class TintImage : RoutingEffect
    {
        public TintImage() : base("Garteno.TintImage")
        {
        }

        public Color TintColor { get; set; }
    }
}
