/*
 * Code-behind for a push-to-talk screen that binds the page to a resolved push-to-talk view model
 * and forwards group selections to a separately resolved groups view model. Touch events go to the
 * matching named button, and on iOS the bottom padding follows the safe-area inset.
 */
using System;
using System.ComponentModel;
using RemoteApp.Forms.Services;
using RemoteApp.Forms.Views.TouchTracking;

using HeadExtension.Core.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

using Serilog;

namespace RemoteApp.Forms.Views
{
    [DesignTimeVisible(false)]
    public partial class PttPage : AppContentPage
    {
        private readonly GroupsViewModel _groupsViewModel;
        private readonly PttViewModel _pttViewModel;

        public PttPage()
        {
            InitializeComponent();

            _groupsViewModel = Injection.Resolve<GroupsViewModel>();
            _pttViewModel = Injection.Resolve<PttViewModel>();

            BindingContext = _pttViewModel;
        }

        private async void OnItemSelected(object sender, EventArgs args)
        {
            // The sender's binding context is cast directly, so a tapped element bound to anything
            // but a GroupItemViewModel throws here.
            var item = (GroupItemViewModel)((BindableObject)sender).BindingContext;

            await _groupsViewModel.SetSelectedItem(item);
        }

        public void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            // Both type checks run independently; a sender of neither type is ignored.
            if (sender is CircleImageButton)
            {
                _hangupButton.OnTouchEffectAction(sender, args);
            }

            if (sender is PushToTalkButton)
            {
                _pushToTalkButton.OnTouchEffectAction(sender, args);
            }
        }

        protected override void OnSizeAllocated(double width,
                                                double height)
        {
            base.OnSizeAllocated(width, height);

            if (Device.RuntimePlatform == Device.iOS)
            {
                var safeInsets = this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();

                // Only the bottom edge is replaced; left, top and right keep their current values.
                Padding = new Thickness(Padding.Left, Padding.Top, Padding.Right, safeInsets.Bottom);
                BackgroundColor = Color.Black;
            }
        }
    }
}
