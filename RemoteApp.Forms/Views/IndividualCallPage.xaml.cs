/*
 * A Xamarin.Forms page for an individual call that binds to the injected view model, starts it
 * when shown and stops it when hidden. It forwards touch-effect events to its buttons, ignores the
 * hardware back button and, on iOS, pads its bottom by the safe-area inset.
 */
using RemoteApp.Forms.Views.TouchTracking;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using HeadExtension.Core.ViewModels;

namespace RemoteApp.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IndividualCallPage : ContentPage
    {
        private readonly IndividualCallViewModel _individualCallViewModel;

        public IndividualCallPage(IndividualCallViewModel individualCallViewModel)
        {
            _individualCallViewModel = individualCallViewModel;
            InitializeComponent();
            BindingContext = _individualCallViewModel;
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the back button does not leave
            // the page.
            return true;
        }

        public void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            (sender as CircleImageButton)?.OnTouchEffectAction(sender, args);

            // A PushToTalkButton sender is forwarded to the _pushToTalkButton field, not to the
            // sender object itself.
            if (sender is PushToTalkButton)
            {
                _pushToTalkButton.OnTouchEffectAction(sender, args);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Start here and Stop in OnDisappearing keep the view model running only while the
            // page is shown.
            _individualCallViewModel.Start();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _individualCallViewModel.Stop();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (Device.RuntimePlatform == Device.iOS)
            {
                var safeAreaInsets = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<Xamarin.Forms.PlatformConfiguration.iOS>());

                // Only the bottom padding changes; left, top and right keep their values. This
                // runs on every size allocation, so the inset follows layout changes.
                Padding = new Thickness(Padding.Left, Padding.Top, Padding.Right, safeAreaInsets.Bottom);
                BackgroundColor = Color.Black;
            }
        }
    }
}
