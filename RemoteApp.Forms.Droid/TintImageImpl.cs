// Found as "Garteno.TintImage": the resolution group is set beside TouchEffectImpl.
[assembly: Xamarin.Forms.ExportEffect(typeof(RemoteApp.Forms.Droid.TintImageImpl), "TintImage")]

namespace RemoteApp.Forms.Droid
{
    using System.Linq;
    using Android.Graphics;
    using Android.Widget;
    using RemoteApp.Forms.Views;
    using Xamarin.Forms;
    using Xamarin.Forms.Platform.Android;

    public class TintImageImpl : PlatformEffect
    {
        /// <summary>
        /// Takes the first TintImage in the element's effects and applies its colour with SrcIn,
        /// which keeps the image's alpha shape and replaces its colours. If there is no such
        /// effect, or the control is not an ImageView, nothing is changed.
        /// </summary>
        protected override void OnAttached()
        {
            var effect = (TintImage)Element.Effects.FirstOrDefault(e => e is TintImage);
            if (effect == null || !(Control is ImageView image))
            {
                return;
            }

            var colorFilter = new PorterDuffColorFilter(effect.TintColor.ToAndroid(), PorterDuff.Mode.SrcIn);
            image.SetColorFilter(colorFilter);
        }

        /// <summary>
        /// The filter is not cleared on detach.
        /// </summary>
        protected override void OnDetached()
        {
        }
    }
}
