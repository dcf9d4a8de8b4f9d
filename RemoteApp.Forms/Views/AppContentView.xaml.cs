/*
 * This base view subscribes to app state change messages when it is constructed. It forwards each
 * message to its binding context when that context implements IActiveAware.
 */
using HeadExtension.Core.Messages;
using HeadExtension.Core.Services;
using HeadExtension.Core.ViewModels;
using RemoteApp.Forms.Services;
using Xamarin.Forms;

namespace RemoteApp.Forms.Views
{
    public class AppContentView : ContentView
    {
        private readonly IMessenger _messenger;

        public AppContentView()
        {
            _messenger = Injection.Resolve<IMessenger>();
            _messenger.Subscribe<AppStateChangeMessage>(this, OnAppStateChanged);
        }

        private async void OnAppStateChanged(AppStateChangeMessage message)
        {
            // The binding context is checked when each message arrives, so a context set later is
            // still used. Without one, the message is ignored.
            if (!(BindingContext is IActiveAware activeAware))
            {
                return;
            }

            if (message.Active)
            {
                await activeAware.OnActivate();
            }
            else
            {
                activeAware.OnDeactivate();
            }
        }
    }
}
