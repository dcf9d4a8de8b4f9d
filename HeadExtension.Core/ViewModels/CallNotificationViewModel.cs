/*
 * Backs an incoming individual-call prompt: it shows who is calling, offers accept and reject
 * commands that forward to the PTT service, and closes the modal once the call ends. The
 * constructor subscribes to call state messages, and CleanUp removes that subscription. On each
 * message it checks the service's current call state rather than the message itself.
 */
using System;
using System.Linq;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Properties;
using HeadExtension.Core.Services;
using Serilog;

namespace HeadExtension.Core.ViewModels
{
    public class CallNotificationViewModel : BaseViewModel
    {
        private readonly IPttOverRtp _pttOverRtp;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;

        public CallNotificationViewModel(IPttOverRtp pttOverRtp,
                                         IMessenger messenger, INavigationService navigationService,
                                         ILogger logger) : base(navigationService)
        {
            _pttOverRtp = pttOverRtp;
            _messenger = messenger;
            _logger = logger;
            // Paired with CleanUp, which must run when the view closes to end this subscription.
            _messenger.Subscribe<CallStateChangeMessage>(this, async (args) => await CallStateChanged(args));

            // Resolved once: a non-empty Name wins, else the first identity. That is null if
            // Identities is null or empty, and the empty string if there is no current individual.
            // Example: Name "" with identities ["a","b"] gives "a".
            var individual = _pttOverRtp.CurrentIndividual;
            Caller = individual != null
                ? (!string.IsNullOrEmpty(individual.Name) ? individual.Name : individual.Identities?.FirstOrDefault())
                : "";

            CallMessage = Resources.IndividualCallNotificationMessage;
        }

        public string Caller { get; }

        public string CallMessage { get; }

        public virtual System.Windows.Input.ICommand AcceptCallCommand
        {
            get
            {
                // Each read of the property creates a new command object.
                return new ActionCommand(async () => await AcceptCall());
            }
        }

        public virtual System.Windows.Input.ICommand RejectCallCommand
        {
            get
            {
                return new ActionCommand(async () => await RejectCall());
            }
        }

        public void CleanUp()
        {
            _messenger.Unsubscribe<CallStateChangeMessage>(this);
        }

        private System.Threading.Tasks.Task AcceptCall()
        {
            return _pttOverRtp.AcceptIndividualCall();
        }

        private System.Threading.Tasks.Task RejectCall()
        {
            return _pttOverRtp.RejectIndividualCall();
        }

        /// <summary>
        /// Idle or Unknown means the call is over, so the prompt pops itself. Any other state
        /// leaves it open and returns an already completed task.
        /// </summary>
        private System.Threading.Tasks.Task CallStateChanged(CallStateChangeMessage state)
        {
            if (_pttOverRtp.CallState == CallState.Idle
             ||_pttOverRtp.CallState == CallState.Unknown)
                return PopModal();

            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
