using System.Linq;
using Xamarin.Forms;

namespace RemoteApp.Forms.Views
{
    /// <summary>
    /// Attached TintColor: setting it puts a TintImage with that colour into the element's Effects.
    /// </summary>
    public static class TintImageEffect
    {
        public static readonly BindableProperty TintColorProperty = BindableProperty.CreateAttached(
            "TintColor", typeof(Color), typeof(TintImageEffect), default(Color), propertyChanged: OnTintColorChanged);

        public static Color GetTintColor(BindableObject view) => (Color)view.GetValue(TintColorProperty);

        public static void SetTintColor(BindableObject view, Color value) => view.SetValue(TintColorProperty, value);

        private static void OnTintColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var element = (Element)bindable;

            // The platform effect reads the colour only when attached, so a new colour replaces the effect.
            var oldEffect = element.Effects.FirstOrDefault(e => e is TintImage);
            if (oldEffect != null)
            {
                element.Effects.Remove(oldEffect);
            }

            element.Effects.Add(new TintImage { TintColor = (Color)newValue });
        }
    }
}
