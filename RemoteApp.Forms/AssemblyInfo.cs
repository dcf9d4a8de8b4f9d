using System.Runtime.CompilerServices;
using Xamarin.Forms.Xaml;

// Every XAML file is compiled at build time, also those whose class has no XamlCompilation attribute.
[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
[assembly: InternalsVisibleTo("HeadExtension.Tests")]
