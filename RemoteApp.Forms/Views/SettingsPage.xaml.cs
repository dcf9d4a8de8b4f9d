/*
 * Settings screen bound to a SettingsViewModel; tapping opens the IP address dialog through the
 * view model flag, and the back button closes that dialog instead of leaving the page.
 */
using System;
using System.CodeDom.Compiler;
using HeadExtension.Core.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RemoteApp.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        private readonly SettingsViewModel _settingsViewModel;

        public SettingsPage(SettingsViewModel settingsViewModel)
        {
            InitializeComponent();

            _settingsViewModel = settingsViewModel;

            BindingContext = settingsViewModel;
        }

        /// <summary>
        /// Shows the dialog by setting the view model flag rather than the popup directly.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            _settingsViewModel.IPAddressDialogVisable = true;
        }

        protected override bool OnBackButtonPressed()
        {
            // Base handling runs first; its result is returned only when the popup is hidden.
            var result = base.OnBackButtonPressed();

            if (_ipAddressPopup.IsVisible)
            {
                _settingsViewModel.IPAddressDialogVisable = false;

                // Returning true consumes the back press, so the page stays open.
                return true;
            }

            return result;
        }
    }
}
