/*
 * Sets up the app's dependency container from the platform's registrations, builds the root page
 * and registers modal page factories with the navigation service by view id. When the app starts,
 * it picks the first screen from the push-to-talk client's call state. Setup must come first,
 * because every later step resolves its objects from the container.
 */
using RemoteApp.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

using HeadExtension.Core.Services;
using RemoteApp.Forms.Views;
using System;

namespace RemoteApp.Forms
{
    public partial class App : Application
    {
        private readonly NavigationService _navigationService;

        public App(Action<InjectionBuilder> platformTypeRegistrations)
        {
            // Platform types are registered here, so this must run before any Injection.Resolve
            // call below.
            RemoteAppInjection.Setup(platformTypeRegistrations);

            VersionTracking.Track();
            InitializeComponent();
            MainPage = Injection.Resolve<MainPage>();

            _navigationService = Injection.Resolve<NavigationService>();
            _navigationService.RegisterRootPage(MainPage);
            // Each lambda resolves its page only when the navigation service invokes it, not at
            // registration.
            _navigationService.RegisterModal(ViewId.IndividualCallView, () => Injection.Resolve<IndividualCallPage>());
            _navigationService.RegisterModal(ViewId.CallNotificationView, () => Injection.Resolve<CallNotificationView>());
            _navigationService.RegisterModal(ViewId.EmergencyView, () => Injection.Resolve<EmergencyCallPage>());
        }

        protected override async void OnStart()
        {
            var pttClient = Injection.Resolve<IPttOverRtp>();
            // Checks go in priority order: an emergency call, then an individual call, then an
            // unanswered incoming call. Only when none applies does it use plain Navigate to
            // PttView instead of a modal.
            if (pttClient.EmergencyCallInProgress)
            {
                await _navigationService.NavigateModal(ViewId.EmergencyView);
            }
            else if (pttClient.IndivdualCallInProgress)
            {
                await _navigationService.NavigateModal(ViewId.IndividualCallView);
            }
            else if (pttClient.CallState == CallState.IncomingNeedsAnswering)
            {
                await _navigationService.NavigateModal(ViewId.CallNotificationView);
            }
            else
            {
                await _navigationService.Navigate(ViewId.PttView);
            }
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
