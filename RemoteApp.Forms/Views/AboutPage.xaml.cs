/*
 * Loads an HTML page embedded in the assembly into the page's web view each time the page appears.
 * It also watches the view's navigation so that links starting with a custom prefix open in the
 * system browser as https instead of inside the view. Any failure while loading is logged rather
 * than thrown, so the page still appears.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using HeadExtension.Core.ViewModels;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace RemoteApp.Forms.Views
{
    [DesignTimeVisible(false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        private readonly ILogger _logger;

        public AboutPage(AboutViewModel viewModel, ILogger logger)
        {
            _logger = logger;
            
            InitializeComponent();

            BindingContext = viewModel;
        }

        protected override void OnAppearing()
        {
            try
            {
                const string resourceId = "RemoteApp.Forms.Resources.About.about.htm";
                // This returns null rather than throwing when no resource has this exact name, so
                // the check below turns that case into an exception for the catch block to log.
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceId);

                if (stream == null)
                {
                    throw new InvalidOperationException("Can not access resource at: " + resourceId);
                }

                using var reader = new StreamReader(stream);
                var html = reader.ReadToEnd();

                var source = new HtmlWebViewSource()
                {
                    Html = html
                };

                _webView.Source = source;
                // The handler is attached on each appearance and removed in OnDisappearing, so the
                // two must stay paired or handlers would stack.
                _webView.Navigating += HandleNavigation;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while loading about page");
            }

            base.OnAppearing();
        }

        private static async void HandleNavigation(object sender, WebNavigatingEventArgs e)
        {
            // Only URLs with this prefix are intercepted; any other URL navigates inside the web
            // view as usual.
            if (e.Url.StartsWith("externaltait"))
            {
                e.Cancel = true;

                // Every occurrence of the prefix is replaced with https and the rest of the URL is
                // kept. The boolean result is discarded.
                _ = await Launcher.TryOpenAsync(new Uri(e.Url.Replace("externaltait", "https")));
            }
        }

        protected override void OnDisappearing()
        {
            _webView.Navigating -= HandleNavigation;

            base.OnDisappearing();
        }
    }
}
