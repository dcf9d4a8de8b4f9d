/*
 * Provides a XAML markup extension and a value converter that turn a file name into an
 * embedded-resource image source. Both prefix the name with the assembly name and ".Resources.",
 * then load it from the assembly that contains ImageResource. For example, in an assembly named
 * RemoteApp.Forms, Source logo.png becomes RemoteApp.Forms.Resources.logo.png.
 */
using System;
using System.Globalization;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RemoteApp.Forms.Utility.XamlExtensions
{
    /// <summary>
    /// Lets XAML pass the file name as the extension's content as well as through Source=.
    /// </summary>
    [ContentProperty(nameof(Source))]
    internal class ImageResource : IMarkupExtension<ImageSource>
    {
        public string Source { get; set; }

        public ImageSource ProvideValue(IServiceProvider serviceProvider)
        {
            // An empty or missing Source fails XAML parsing and reports the XAML line when the
            // parser provides one.
            if (string.IsNullOrEmpty(Source))
            {
                var lineInfoProvider = serviceProvider.GetService(typeof(IXmlLineInfoProvider)) as IXmlLineInfoProvider;
                var lineInfo = lineInfoProvider != null ? lineInfoProvider.XmlLineInfo : new XmlLineInfo();
                throw new XamlParseException($"{nameof(ImageResource)}Extension requires {nameof(@Source)} property to be set", lineInfo);
            }
            var assemblyName = GetType().GetTypeInfo().Assembly.GetName().Name;
            var resource = assemblyName + ".Resources." + Source;
            var imageSource = ImageSource.FromResource(resource, typeof(ImageResource).GetTypeInfo().Assembly);
            return imageSource;
        }

        /// <summary>
        /// The non-generic interface forwards to the typed implementation.
        /// </summary>
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ((IMarkupExtension<ImageSource>)this).ProvideValue(serviceProvider);
    }

    public class ImageResourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var assemblyName = GetType().GetTypeInfo().Assembly.GetName().Name;
            // A null value gives a name ending in ".Resources." instead of throwing.
            var resource = assemblyName + ".Resources." + value?.ToString();
            
            var imageSource = ImageSource.FromResource(resource, typeof(ImageResource).GetTypeInfo().Assembly);
            return imageSource;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // this propety is required no matter what, so just return null;
            return null;
        }

    }
}
