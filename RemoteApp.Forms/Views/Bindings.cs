/*
 * Creates bindable properties with a strongly typed change callback. The callback casts the
 * bindable object and both values to the declared types before calling the supplied delegate.
 */
using System.Linq.Expressions;
using Xamarin.Forms;

namespace RemoteApp.Forms.Views
{
    public static class Bindings
    {
        public delegate void PropertyChanged<in TControl, in TProperty>(TControl control, TProperty oldValue, TProperty newValue);

        public static BindableProperty Create<TControl, TProperty>(string propertyName, PropertyChanged<TControl, TProperty> propertyChanged)
        {
            // The property defaults to null and binds two-way.
            return BindableProperty.Create(propertyName, typeof(TProperty), typeof(TControl), null, BindingMode.TwoWay, null, (bindable, oldValue, newValue) =>
            {
                propertyChanged((TControl)(object)bindable, (TProperty)oldValue, (TProperty)newValue);
            });
        }
    }
}
