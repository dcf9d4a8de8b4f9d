/*
 * A call notification page bound to its view model that forwards touch effects to circular image
 * buttons, cleans up the view model when hidden, and swallows back presses.
 */
using HeadExtension.Core.ViewModels;
using RemoteApp.Forms.Views.TouchTracking;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RemoteApp.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CallNotificationView : ContentPage
    {
        private readonly CallNotificationViewModel _viewModel;

        public CallNotificationView(CallNotificationViewModel viewModel)
        {
            _viewModel = viewModel;

            InitializeComponent();

            BindingContext = _viewModel;
        }

        /// <summary>
        /// Touches from any sender that is not a CircleImageButton are ignored.
        /// </summary>
        public void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            (sender as CircleImageButton)?.OnTouchEffectAction(sender, args);
        }

        protected override void OnDisappearing()
        {
            // This runs on every disappearance, not only final removal.
            _viewModel.CleanUp();
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so back cannot dismiss this page.
            return true;
        }
    }
}
