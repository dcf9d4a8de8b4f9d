using System;
using System.Globalization;
using Xamarin.Forms;

namespace RemoteApp.Forms.Views
{
	public class InvertBoolConverter: IValueConverter
	{

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Assumes a non-null bool; a null or any other type throws on the unboxing cast.
			return !(bool)value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Inverted again, so a two-way binding writes the source's own sense back.
			return !(bool)value;
		}

	}
}
