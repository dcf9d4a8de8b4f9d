/*
 * Drives the push-to-talk screen by turning the PTT service's call state into display properties:
 * button text, light and dark colours, channel, top text, and the in-call, transmitting and
 * emergency-button flags. OnActivate attaches handlers to the PTT, emergency and permission
 * services and then applies the current state; OnDeactivate detaches the same handlers, so the two
 * must be paired. State events re-read the service's current state instead of using event
 * arguments. Touch commands pass permission and connection checks before reaching the service, and
 * the emergency commands toggle a confirmation dialog.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Serilog;
using HeadExtension.Core.Properties;
using HeadExtension.Core.Services;
using System.Windows.Input;

namespace HeadExtension.Core.ViewModels
{
    public class PttViewModel : BaseViewModel, IActiveAware
    {
        private readonly ILogger _logger;
        private readonly IPttOverRtp _pttOverRtp;
        private readonly IMessenger _messenger;
        private readonly IPermissionsService _permissionsService;
        private readonly IGroupsProvider _groupsProvider;
        private readonly IUserInteraction _confirmUserInteraction;
        private readonly IEmergencyService _emergencyService;
        private readonly IWifiService _wifiService;
        private readonly IColorsService _colorsService;
        /// <summary>
        /// The constructor's SetDisconnected overwrites these display fields, so initial values
        /// such as "Channel 1" never reach the view.
        /// </summary>
        private string _pttText = "";
        private string _channel = "Channel 1";
        /// <summary>
        /// Set only by SetDisconnected (false) and SetIdle (true); in-call states leave it
        /// unchanged. It gates touch input, so presses are forwarded only after the Idle state has
        /// been applied since the last disconnect.
        /// </summary>
        private bool _connected;
        private bool _showEmergencyButton = false;
        private bool _confirmEmergencyVisible;
        private Color _pttColorLight;
        private Color _pttColorDark;
        private bool _transmitting;
        public string EmergencyBtnTitle
        {
            set;
            get;
        } = Resources.EmergencyTitle;
        public string EmergencyDialogTitle
        {
            set;
            get;
        } = Resources.EmergencyDialogTitle;
        public string EmergencyActivatedMessage
        {
            set;
            get;
        } = Resources.EmergencyActivatedMessage;
        private bool _inCall;
        private String _topText = "";

        public PttViewModel(IPttOverRtp pttOverRtp,
            IPermissionsService permissionsService,
            IGroupsProvider groupsProvider,
            IMessenger messenger,
            IUserInteraction confirmUserInteraction,
            ILogger logger,
            IEmergencyService emergencyService,
            IWifiService wifiService,
            INavigationService navigationService,
            IColorsService colorsService)
            : base(navigationService)
        {
            _emergencyService = emergencyService;
            _logger = logger;
            _pttOverRtp = pttOverRtp;
            _permissionsService = permissionsService;
            _messenger = messenger;
            _groupsProvider = groupsProvider;
            _wifiService = wifiService;
            _colorsService = colorsService;
            _confirmUserInteraction = confirmUserInteraction;
            // Runs after every service is assigned, since it reads colours from _colorsService;
            // moving it earlier would dereference a null field.
            SetDisconnected();
        }

        /// <summary>
        /// Calling this twice without OnDeactivate attaches each handler twice.
        /// </summary>
        public async Task OnActivate()
        {
            _pttOverRtp.GroupChanged += PttOverRtp_GroupChanged;
            _pttOverRtp.CallStateChanged += PttOverRtp_CallStateChanged;
            _emergencyService.EmergencyCallStarted += OnEmergencyCallStarted;
            _emergencyService.EmergencySupportChanged += EmergencyServiceEmergencySupportChanged;
            _permissionsService.AudioRecordPermissionGained += OnAudioPermissionGained;
            _pttOverRtp.TalkerChanged += OnTalkerChanged;

            // Applies the state current now, because changes made while inactive reached no
            // handler.
            await ChangeCallState(_pttOverRtp.CallState);
        }

        private void OnTalkerChanged(object sender, EventArgs e)
        {
            // Only the receiving state shows the talker; in other states PttText belongs to
            // ChangeCallState and is left alone.
            if (_pttOverRtp.CallState == CallState.InCallReceiving)
            {
                PttText = _pttOverRtp.Talker??"";
            }
        }

        public void OnDeactivate()
        {
            _pttOverRtp.GroupChanged -= PttOverRtp_GroupChanged;
            _pttOverRtp.CallStateChanged -= PttOverRtp_CallStateChanged;
            _emergencyService.EmergencyCallStarted -= OnEmergencyCallStarted;
            _emergencyService.EmergencySupportChanged -= EmergencyServiceEmergencySupportChanged;
            _permissionsService.AudioRecordPermissionGained -= OnAudioPermissionGained;
            _pttOverRtp.TalkerChanged -= OnTalkerChanged;
        }

        private void EmergencyServiceEmergencySupportChanged(object sender, EventArgs e)
        {
            ShowEmergencyButton = _emergencyService.EmergencySupported;
        }

        /// <summary>
        /// Maps each call state to display values. Transmitting is true for both receiving and own
        /// transmission, marking audio in either direction, while colour tells states apart: blue
        /// idle, green receiving or in-call idle, red connecting or transmitting, grey
        /// disconnected. IncomingNeedsAnswering leaves everything as it was, and an unlisted state
        /// throws.
        /// </summary>
        private async Task ChangeCallState(CallState callState)
        {
            switch (callState)
            {
                case CallState.NotConnected:
                    SetDisconnected();
                    break;
                case CallState.Idle:
                    await SetIdle();
                    break;
                case CallState.InCallIdle:
                    Transmitting = false;
                    // With record permission the button reads PushToTalkTo, otherwise ListeningTo;
                    // OnAudioPermissionGained re-runs this so the text changes once permission is
                    // granted.
                    var audioPermission = await _permissionsService.AudioRecordAllowedAsync();
                    PttText = audioPermission? Resources.PushToTalkTo : Resources.ListeningTo;
                    PttColorLight = _colorsService.LightGreen;
                    PttColorDark = _colorsService.DarkGreen;
                    InCall = true;
                    TopText = Resources.InCall;
                    break;
                case CallState.InCallReceiving:
                    PttText = _pttOverRtp.Talker??"";
                    Transmitting = true;
                    PttColorLight = _colorsService.LightGreen;
                    PttColorDark = _colorsService.DarkGreen;
                    InCall = true;
                    TopText = Resources.InCall;
                    break;
                // StartingCall and InCallWaitingForGoAhead share the same red connecting display
                // and clear Transmitting.
                case CallState.StartingCall:
                case CallState.InCallWaitingForGoAhead:
                    Transmitting = false;
                    PttText = Resources.ConnectingTo;
                    PttColorLight = _colorsService.LightRed;
                    PttColorDark = _colorsService.DarkRed;
                    InCall = true;
                    TopText = Resources.Calling;
                    break;
                case CallState.InCallTransmitting:
                    PttText = Resources.TalkingTo;
                    PttColorLight = _colorsService.LightRed;
                    PttColorDark = _colorsService.DarkRed;
                    Transmitting = true;
                    InCall = true;
                    TopText = Resources.InCall;
                    break;
                case CallState.IncomingNeedsAnswering:
                    break;
                default:
                    throw new NotImplementedException();
            };
        }

        /// <summary>
        /// Async void because event handlers return void; an exception from ChangeCallState, such
        /// as an unlisted state, is rethrown through the synchronization context captured when the
        /// handler started, if any.
        /// </summary>
        private async void PttOverRtp_CallStateChanged(object sender, EventArgs e)
        {
            await ChangeCallState(_pttOverRtp.CallState);
        }

        private void PttOverRtp_ReceivingFinished(object sender, EventArgs eventArgs)
        {
            Transmitting = false;
        }

        private void PttOverRtp_GroupChanged(object sender, EventArgs e)
        {
            // While disconnected the Channel keeps the NotConnected text instead of a group name.
            if (_pttOverRtp.CallState == CallState.NotConnected)
            {
                return;
            }

            // A null group becomes an empty string through the Channel setter.
            Channel = _pttOverRtp.CurrentGroup?.Name;
        }

        private void SetDisconnected()
        {
            _connected = false;
            PttText = "";
            TopText = "";
            Channel = Resources.NotConnected;
            PttColorLight = _colorsService.LightGrey;
            PttColorDark = _colorsService.DarkGrey;
            Transmitting = false;
            InCall = false;
            ShowEmergencyButton = false;
        }

        /// <summary>
        /// Awaits the permission check before changing any property, so the view keeps the previous
        /// look until the result arrives; the emergency button shows only if the service supports
        /// emergencies.
        /// </summary>
        private async Task SetIdle()
        {
            _connected = true;

            var recordPermission = await _permissionsService.AudioRecordAllowedAsync();
            PttText = recordPermission ? Resources.PushToTalkTo : Resources.ListeningTo;
            Channel = _pttOverRtp.CurrentGroup?.Name;
            PttColorLight = _colorsService.LightBlue;
            PttColorDark = _colorsService.DarkBlue;
            Transmitting = false;
            InCall = false;
            TopText = "";
            ShowEmergencyButton = _emergencyService.EmergencySupported;
        }
        public string PttText
        {
            get => _pttText;
            set => SetProperty(ref _pttText, value);
        }

        /// <summary>
        /// Normalises names for a single-line display: null becomes an empty string and only the
        /// text before the first line break is kept, so "Group A\nNorth" shows as "Group A".
        /// </summary>
        public string Channel
        {
            set
            {
                if (value == null)
                {
                    SetProperty(ref _channel, "");
                    return;
                }
                var index = value.IndexOf('\n');
                if (index > -1)
                {
                    value = value.Split('\n')[0];
                }
                SetProperty(ref _channel, value);
            }
            get => _channel;
        }

        /// <summary>
        /// Each get builds a new command. Ending asks for confirmation first and does nothing when
        /// the user declines.
        /// </summary>
        public AsyncCommand<object> EndCallAction =>
            new AsyncCommand<object>(_ => ConfirmEndCall(), nameof(ConfirmEndCall), _logger);

        private async Task ConfirmEndCall()
        {
            var result =
                await _confirmUserInteraction.Confirm(Resources.EndCallQuestion, "", Resources.End, Resources.Cancel);
            if (result)
            {
                await EndCall();
            }
        }

        private Task EndCall()
        {
            return _pttOverRtp.EndCall();
        }

        /// <summary>
        /// All three touch commands funnel into DoTouchAction; PttTouchAction takes the touch type
        /// as its parameter and rejects null, while PttUp and PttDown ignore their parameter.
        /// </summary>
        public IAsyncCommand<TouchType> PttTouchAction => new AsyncCommandValueType<TouchType>((touchType) => DoTouchAction(touchType), nameof(DoTouchAction), _logger);

        public IAsyncCommand<object> PttUp =>
            new AsyncCommand<object>(_ => DoTouchAction(TouchType.Up), nameof(PttUp), _logger);

        public IAsyncCommand<object> PttDown =>
            new AsyncCommand<object>(p => DoTouchAction(TouchType.Down), nameof(PttDown), _logger);

        /// <summary>
        /// Permission is checked before connection, so a user without permission always gets an
        /// error message, whereas a press while not connected is dropped silently. Any touch type
        /// other than Down is forwarded as PttUp.
        /// </summary>
        private async Task DoTouchAction(TouchType touchType)
        {
            var recordPermission = await _permissionsService.AudioRecordAllowedAsync();
            if (!recordPermission)
            {
                _messenger.Send(new ErrorMessage(this, Resources.AudioRecordPermissionRequired));
                return;
            }

            _logger.Debug(nameof(PttViewModel), $"TouchAction {touchType}");
            if (!_connected)
            {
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

        public event EventHandler DisplayEmergencyActivatedToastEvent;

        public bool ShowEmergencyButton
        {
            get { return _showEmergencyButton; }
            set { SetProperty(ref _showEmergencyButton, value); }
        }

        public ICommand DisplayActivateEmergencyDialogCommand
        {
            get
            {
                return new ActionCommand(DisplayEmergencyDialog);
            }
        }

        public ICommand ActivateEmergencyCommand
        {
            get
            {
                return new ActionCommand(ActivateEmergency);
            }
        }

        public ICommand CloseEmergencyDialogCommand
        {
            get
            {
                return new ActionCommand(CloseEmergencyDialog);
            }
        }

        /// <summary>
        /// The toast event fires before the emergency service is called, then the confirmation
        /// dialog is hidden.
        /// </summary>
        private void ActivateEmergency()
        {
            DisplayEmergencyActivatedToastEvent?.Invoke(this, EventArgs.Empty);
            _emergencyService.ActivateEmergency();
            CloseEmergencyDialog();
        }

        /// <summary>
        /// Unlike the SetProperty-based properties, this notifies on every set, even when the value
        /// is unchanged.
        /// </summary>
        public bool ConfirmEmergencyVisible
        {
            get { return _confirmEmergencyVisible; }

            set
            {
                _confirmEmergencyVisible = value;
                OnPropertyChanged(nameof(ConfirmEmergencyVisible));
            }
        }

        private void DisplayEmergencyDialog()
        {
            ConfirmEmergencyVisible = true;
        }

        private void CloseEmergencyDialog()
        {
            ConfirmEmergencyVisible = false;
        }

        private void OnEmergencyCallStarted(object sender, EventArgs eventArgs)
        {
            _navigationService.NavigateModal(ViewId.EmergencyView);
        }

        /// <summary>
        /// Permission changes alter the idle texts, so the current state is re-applied.
        /// </summary>
        private async void OnAudioPermissionGained(object sender, EventArgs eventArgs)
        {
            await ChangeCallState(_pttOverRtp.CallState);
        }

        private void SetPushToTalkState()
        {
            PttText = Resources.PushToTalkTo;
            PttColorLight = _colorsService.LightBlue;
            PttColorDark = _colorsService.DarkBlue;
            Transmitting = false;
        }

        /// <summary>
        /// Both colour setters notify on every assignment, including repeats of the same colour.
        /// </summary>
        public Color PttColorLight
        {
            get => _pttColorLight;
            set
            {
                _pttColorLight = value;
                OnPropertyChanged(nameof(PttColorLight));
            }
        }
        public Color PttColorDark
        {
            get => _pttColorDark;
            set
            {
                _pttColorDark = value;
                OnPropertyChanged(nameof(PttColorDark));
            }
        }
        public bool Transmitting
        {
            get => _transmitting;
            set => SetProperty(ref _transmitting, value);
        }

        public string AppTitle => "Garteno Unified Vehicle Remote";

        public bool InCall
        {
            get { return _inCall; }
            set { SetProperty(ref _inCall, value); }
        }

        public string TopText
        {
            get => _topText;
            set => SetProperty(ref _topText, value);
        }
    }
}
