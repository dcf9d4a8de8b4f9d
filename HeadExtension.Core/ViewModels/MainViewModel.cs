/*
 * Opens modal views in response to call events: an IndividualCallStartMessage from the messenger
 * opens the individual call view, and an individual incoming call from the PTT service opens the
 * call notification view. The messenger subscription lasts from construction, while the
 * incoming-call handler is attached only between OnStart and OnStop.
 */
using System.Threading.Tasks;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Models;
using HeadExtension.Core.Services;

namespace HeadExtension.Core.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        private readonly IMessenger _messenger;
        private readonly IPttOverRtp _pttOverRtp;

        public MainViewModel(IMessenger messenger,
            INavigationService navigationService,
            IPttOverRtp pttOverRtp)
            : base(navigationService)
        {
            _messenger = messenger;
            _messenger.Subscribe<IndividualCallStartMessage>(this, async start => await IndividualCallStarted(start));
            _pttOverRtp = pttOverRtp;
        }

        public Task IndividualCallStarted(IndividualCallStartMessage start)
        {
            return NavigateModal(ViewId.IndividualCallView);
        }

        /// <summary>
        /// Pair with OnStop; calling OnStart twice attaches the handler twice and opens the
        /// notification twice per call.
        /// </summary>
        public void OnStart()
        {
#pragma warning disable VSTHRD101 // Avoid unsupported async delegates
            _pttOverRtp.IncomingCall += OnIncomingCall;
#pragma warning restore VSTHRD101 // Avoid unsupported async delegates
        }

        public void OnStop()
        {
#pragma warning disable VSTHRD101 // Avoid unsupported async delegates
            _pttOverRtp.IncomingCall -= OnIncomingCall;
#pragma warning restore VSTHRD101 // Avoid unsupported async delegates
        }

        private void OnIncomingCall(object sender, IncomingCallEventArgs e)
        {
            if (e.IdentType == IdentType.Individual)
            {
               _navigationService.NavigateModal(ViewId.CallNotificationView);
            }
        }
    }
}
