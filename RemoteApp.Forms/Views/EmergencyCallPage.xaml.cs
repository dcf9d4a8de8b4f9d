/*
 * Hosts the emergency view model as binding context, starting it when the page appears and
 * cleaning it up when it disappears, forwards touch events to its buttons, and on iOS pads the
 * bottom edge by the safe-area inset.
 */
using HeadExtension.Core.ViewModels;
using RemoteApp.Forms.Views.TouchTracking;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Page = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page;

namespace RemoteApp.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EmergencyCallPage
    {
        private readonly EmergencyViewModel _emergencyViewModel;

        public EmergencyCallPage(EmergencyViewModel viewModel)
        {
            // Kept so the appearing and disappearing overrides can call Start and CleanUp.
            _emergencyViewModel = viewModel;
            
            InitializeComponent();

            BindingContext = viewModel;
                
        }
        
        public void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            (sender as CircleImageButton)?.OnTouchEffectAction(sender, args);

            // Checked in addition to the cast above; the event goes to the _pushToTalkButton field
            // rather than to the sender instance.
            if (sender is PushToTalkButton)
            {
                _pushToTalkButton.OnTouchEffectAction(sender, args);


            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Awaited after base.OnAppearing, so Start runs once the page's own appearing logic
            // has finished.
            await _emergencyViewModel.Start();
        }

        protected override void OnDisappearing()
        {
            // Cleanup happens before the base call.
            _emergencyViewModel.CleanUp();

            base.OnDisappearing();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Recomputed on every size allocation, so the padding tracks the current insets.
            if (Device.RuntimePlatform == Device.iOS)
            {
                var safeInsets =  Page.SafeAreaInsets(On<Xamarin.Forms.PlatformConfiguration.iOS>());
                
                // Left, top and right padding stay as they are; only the bottom takes the inset,
                // so a bottom inset of 34 gives bottom padding 34.
                Padding = new Thickness(Padding.Left, Padding.Top, Padding.Right, safeInsets.Bottom);
                BackgroundColor = Color.Black;
            }
        }
        
    }
}
