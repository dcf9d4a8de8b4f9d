/*
 * Shows an embedded HTML help front page in the page's web view each time the page appears and
 * whenever the back button is clicked. Relative links in that HTML resolve against the platform's
 * resource base URL plus "Help/".
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using HeadExtension.Core.ViewModels;
using Serilog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RemoteApp.Forms.Views
{
    [DesignTimeVisible(false)]
    public partial class HelpPage : ContentPage
    {
        readonly ILogger _logger;

        public HelpPage(HelpViewModel viewModel, ILogger logger)
        {
            InitializeComponent();
            // LoadFrontPage casts this context to HelpViewModel, so it must be one.
            BindingContext = viewModel;
            _logger = logger;
        }

        protected override void OnAppearing()
        {
            // The front page is reloaded on every appearance.
            LoadFrontPage();
            base.OnAppearing();
        }

        /// <summary>
        /// Loads the Front page
        /// </summary>
        void LoadFrontPage()
        {
            try
            {       
                var resource = "RemoteApp.Forms.Resources.Help.Frontpage.htm";
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                // A null stream means no embedded resource has this exact name.
                if (stream == null) throw new InvalidOperationException("Can not access resource at: " + resource);

                HtmlWebViewSource source = new HtmlWebViewSource
                {
                    BaseUrl = ((HelpViewModel)BindingContext).Platform.BaseResourceURL + "Help/",
                };

                using (StreamReader reader = new StreamReader(stream))
                {
                    source.Html = reader.ReadToEnd();
                }
                webView.Source = source;
            }
            catch (Exception exc)
            {
                // The error is logged here, then rethrown to the caller.
                _logger.Error(exc, "Exception while loading help page");
                throw exc;
            }
        }

        void BackButtonClicked(object sender, EventArgs e)
        {
            // This returns to the front page rather than stepping back through the web view's
            // history.
            LoadFrontPage();
        }
    }
}
