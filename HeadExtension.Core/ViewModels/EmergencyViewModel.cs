/*
 * Runs the emergency call screen. It mirrors the push-to-talk call state into the caller name, the
 * button text and a transmitting flag, shows the elapsed emergency time, and sends push-to-talk
 * presses and a confirmed end-call request to the RTP layer. ChangeCallState does all state
 * mapping: Start calls it once, and the messenger calls it again for every CallStateChangeMessage.
 * Emergency service events update the duration and close the modal when the emergency ends.
 * CleanUp detaches the three subscriptions made in the constructor; until then the service events
 * keep this view model reachable.
 */
using System.Drawing;
using System;
using System.Threading.Tasks;
using Serilog;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Services;
using Resources = HeadExtension.Core.Properties.Resources;

namespace HeadExtension.Core.ViewModels
{
    public class EmergencyViewModel : BaseViewModel
    {
        private string _pttText = Resources.PushToTalkTo;
        private bool _transmitting;
        private Color _pttColorDark;
        private Color _pttColorLight;
        
        /// <summary>
        /// Starts as the emergency title, so the Caller property shows that title until
        /// ChangeCallState first sets a name.
        /// </summary>
        private string _caller = Resources.EmergencyTitle;
        private string _emergencyDuration = "";
        
        private CallState _callState;
        private readonly IMessenger _messenger;
        private readonly IPttOverRtp _pttOverRtp;
        private readonly IPermissionsService _permissionsService;
        private readonly IEmergencyService _emergencyService;
        private readonly IUserInteraction _confirmUserInteraction;
        private readonly IColorsService _colorsService;
        private readonly ILogger _logger;

        public string EmergencyTitle { get; set; } = Resources.EmergencyTitle;

        public string TopText { get; set; } = "";
        
        public EmergencyViewModel(IEmergencyService emergencyService,
            IMessenger messenger,
            IPttOverRtp pttOverRtp,
            IPermissionsService permissionsService,
            INavigationService navigationService,
            IUserInteraction confirmUserInteraction,
            IColorsService colorsService,
            ILogger logger)
            : base(navigationService)
        {
            _messenger = messenger;
            _pttOverRtp = pttOverRtp;
            _permissionsService = permissionsService;
            _emergencyService = emergencyService;
            _confirmUserInteraction = confirmUserInteraction;
            _colorsService = colorsService;
            _pttColorLight = _colorsService.LightGrey;
            _pttColorDark = _colorsService.DarkGrey;

            // The message contents are ignored; each message makes ChangeCallState read the whole
            // state again from _pttOverRtp.
            _messenger.Subscribe<CallStateChangeMessage>(this, async (args) => await CallStateChanged(args));

            _emergencyService.EmergencyCallEnded += OnEmergencyEnded;

            _emergencyService.EmergencyCallDurationChanged += OnEmergencyCallDurationChanged;
            _logger = logger;
        }

        private void OnEmergencyCallDurationChanged(object sender, EventArgs e)
        {
            // The backslash escapes the colon as a literal. Only the minute and second fields are
            // written, two digits each, so a duration of 1 h 2 min 5 s shows as 02:05.
            EmergencyDuration = _emergencyService.EmergencyDuration.ToString("mm\\:ss");
        }
        
        /// <summary>
        /// Applies the current state once; after this, only call state messages refresh the view.
        /// </summary>
        public async Task Start()
        {
            await ChangeCallState();
        }

        public string Caller
        {
            get => _caller;
            // Null becomes "" and only the first line of a multi-line name is kept, so
            // "Alpha\nBeta" is stored as "Alpha".
            set => SetProperty(ref _caller, value == null ? "" : value.Contains('\n') ? value.Split('\n')[0] : value);
        }

        public string PttText
        {
            get => _pttText;
            set => SetProperty(ref _pttText, value);
        }

        public bool Transmitting
        {
            get => _transmitting;
            set => SetProperty(ref _transmitting, value);
        }

        public string EmergencyDuration
        {
            get => _emergencyDuration;
            set => SetProperty(ref _emergencyDuration, value);
        }

        /// <summary>
        /// Each read of this property builds a new command object; PttDown below works the same
        /// way.
        /// </summary>
        public IAsyncCommand<object> PttUp => new AsyncCommand<object>((p) => DoTouchAction(TouchType.Up, true), nameof(PttUp), _logger);

        public IAsyncCommand<object> PttDown => new AsyncCommand<object>((p) => DoTouchAction(TouchType.Down, true), nameof(PttDown), _logger);

        private Task CallStateChanged(CallStateChangeMessage state)
        {
            return ChangeCallState();
        }

        private async Task ChangeCallState()
        {
            // Takes the individual's name during an individual call and the current group's name
            // otherwise; if that individual or group is missing, the name is null and the Caller
            // setter stores "".
            Caller = _pttOverRtp.IndivdualCallInProgress ? _pttOverRtp.CurrentIndividual?.Name : _pttOverRtp.CurrentGroup?.Name;   
            
            _callState = _pttOverRtp.CallState;

            switch (_callState)
            {
                case CallState.InCallIdle:
                    // Without permission to record, the user can only listen, so the idle text
                    // becomes ListeningTo instead of PushToTalkTo.
                    bool recordAudioAllowed = await _permissionsService.AudioRecordAllowedAsync();
                    PttText = recordAudioAllowed ? Resources.PushToTalkTo : Resources.ListeningTo;

                    Transmitting = false;
                    break;
                case CallState.InCallReceiving:
                    // While receiving, the button text shows the current talker, or "" if there is
                    // none.
                    PttText = _pttOverRtp.Talker ?? "";
                    Transmitting = true;
                    break;
                case CallState.InCallWaitingForGoAhead:
                    PttText = Resources.ConnectingTo;
                    Transmitting = false;
                    break;
                case CallState.InCallTransmitting:
                    PttText = Resources.TalkingTo;
                    Transmitting = true;
                    break;
                case CallState.Idle:
                    PttText = Resources.PushToTalkTo;
                    Transmitting = false;
                    break;
                // On disconnect the fields are cleared before navigating back to the PTT view.
                // States not listed in this switch, such as StartingCall, leave every property
                // unchanged.
                case CallState.NotConnected:
                    Caller = "";
                    PttText = "";
                    Transmitting = false;
                    await Navigate(ViewId.PttView);
                    break;
            }
        }

        private async Task DoTouchAction(TouchType touchType, bool pttButton)
        {
            // Permission is checked on release as well as on press, so a release without
            // permission also only sends the error message and never reaches PttUp.
            bool recordAudioAllowed = await _permissionsService.AudioRecordAllowedAsync();
            if (!recordAudioAllowed)
            {
                _messenger.Send(new ErrorMessage(this,Resources.AudioRecordPermissionRequired));
                return;
            }
            
            if (touchType == TouchType.Down)
            {
                await _pttOverRtp.PttDown();
            }
            else
            {
                await _pttOverRtp.PttUp();
            }
        }
        
        
        /// <summary>
        /// An event handler must return void, so the service raising EmergencyCallEnded cannot
        /// await the modal being closed.
        /// </summary>
        private async void OnEmergencyEnded(object sender, EventArgs eventArgs)
        {
            await PopModal();
        }
        
        /// <summary>
        /// Reverses the subscriptions made in the constructor; call it when the screen is
        /// discarded.
        /// </summary>
        public void CleanUp()
        {
            _emergencyService.EmergencyCallEnded -= OnEmergencyEnded;
            _emergencyService.EmergencyCallDurationChanged -= OnEmergencyCallDurationChanged;
            _messenger.Unsubscribe<CallStateChangeMessage>(this);
        }
        
        public IAsyncCommand<object> EndCallAction => new AsyncCommand<object>((p) => ConfirmEndCall(), nameof(EndCall), _logger);

        /// <summary>
        /// The call ends only when the user picks End in the dialog; Cancel leaves the call
        /// running.
        /// </summary>
        private async Task ConfirmEndCall()
        {
            bool confirmed = await _confirmUserInteraction.Confirm(Resources.EndCallQuestion, "", Resources.End,
                Resources.Cancel);
            if (confirmed)
            {
                await EndCall();
            }
        }

        private Task EndCall()
        {
            return _pttOverRtp.EndCall();
        }
    }
}
