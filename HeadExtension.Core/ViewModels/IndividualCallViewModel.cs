/*
 * Runs the individual call screen. It maps each call state from the RTP layer to the caller name,
 * the button text, the button colours and a transmitting flag, and updates a call timer about once
 * a second while the call lasts. Start sets _callInProgress, applies the current state and then
 * loops in RunCallTimer. ChangeCallState also runs for each CallStateChangeMessage; when the call
 * reaches Idle or NotConnected, it clears that flag, which ends the loop, and closes all modals.
 * Push-to-talk presses and a confirmed end-call request go to the RTP layer, and Stop removes the
 * messenger subscription.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Services;
using Resources = HeadExtension.Core.Properties.Resources;

namespace HeadExtension.Core.ViewModels
{
    public class IndividualCallViewModel : BaseViewModel
    {
        private readonly IUserInteraction _confirmUserInteraction;
        private readonly IMessenger _messenger;
        private readonly IPermissionsService _permissionsService;
        private readonly IPttOverRtp _pttOverRtp;
        private readonly IColorsService _colorsService;
        private readonly ILogger _logger;

        private CallState _callState;
        private string _pttText = Resources.PushToTalkTo;
        private Color _pttColorDark;
        private Color _pttColorLight;
        private bool _transmitting;
        private string _callDuration = "";
        /// <summary>
        /// ChangeCallState writes this flag and RunCallTimer reads it on each pass; volatile makes
        /// each read see the latest write.
        /// </summary>
        private volatile bool _callInProgress;

        private string _caller = "";

        public IndividualCallViewModel(
                IPttOverRtp pttOverRtp,
                IPermissionsService permissionsService,
                IMessenger messenger,
                IUserInteraction confirmUserInteraction,
                INavigationService navigationService,
                IColorsService colorsService,
                ILogger logger)
            : base(navigationService)
        {
            _pttOverRtp = pttOverRtp;
            _permissionsService = permissionsService;
            _messenger = messenger;
            _confirmUserInteraction = confirmUserInteraction;
            _colorsService = colorsService;

            // Green is the default until the first state is applied.
            _pttColorDark = _colorsService.DarkGreen;
            _pttColorLight = _colorsService.LightGreen;
            // The message contents are ignored; each message makes ChangeCallState read the state
            // again from _pttOverRtp.
            _messenger.Subscribe<CallStateChangeMessage>(this, async (args) => await CallStateChanged(args));

            _logger = logger;
        }

        public void Stop()
        {
            _messenger.Unsubscribe<CallStateChangeMessage>(this);
        }

        public bool Transmitting
        {
            get => _transmitting;
            set => SetProperty(ref _transmitting, value);
        }

        public string PttText
        {
            get => _pttText;
            set => SetProperty(ref _pttText, value);
        }

        public string Caller
        {
            get => _caller;
            set => SetProperty(ref _caller, value);
        }

        public string TopText => "";

        public Color PttColorLight
        {
            get => _pttColorLight;
            set => SetProperty(ref _pttColorLight, value);
        }

        public Color PttColorDark
        {
            get => _pttColorDark;
            set => SetProperty(ref _pttColorDark, value);
        }

        public string CallDuration
        {
            get => _callDuration;
            set => SetProperty(ref _callDuration, value);
        }

        /// <summary>
        /// Takes the touch type from the binding, whereas PttUp and PttDown below fix it.
        /// </summary>
        public IAsyncCommand<TouchType> PttTouchAction =>
            new AsyncCommandValueType<TouchType>((touchType) => DoTouchAction(touchType, true),
                nameof(PttTouchAction), _logger);

        public IAsyncCommand<object> EndCallAction =>
            new AsyncCommand<object>((p) => ConfirmEndCall(), nameof(EndCallAction), _logger);

        /// <summary>
        /// Callers cannot await this method: it returns to them at its first incomplete await and
        /// keeps running until the timer loop ends.
        /// </summary>
        public async void Start()
        {
            // Set before the state is applied, so a call that has already ended clears it and the
            // timer does not start.
            _callInProgress = true;
            await ChangeCallState();

            await RunCallTimer();
        }

        public void SetCaller()
        {
            var currentIndividual = _pttOverRtp.CurrentIndividual;
            if (currentIndividual == null)
            {
                Caller = "";
                return;
            }
            
            // Falls back from the name to the first identity, then to "". For example, an empty
            // Name with Identities ["1234"] gives "1234".
            Caller = !string.IsNullOrEmpty(currentIndividual.Name) ? currentIndividual.Name : currentIndividual.Identities?.FirstOrDefault() ?? string.Empty;
        }

        public void CleanUp()
        {
        }

        private async Task RunCallTimer()
        {
            while (_callInProgress)
            {
                // The time since CallStartTime, showing only minutes and seconds with two digits
                // each, so hours are not shown.
                CallDuration = DateTime.Now.Subtract(_pttOverRtp.CallStartTime).ToString("mm\\:ss");
                // The flag is checked only between delays, so one more update can happen up to a
                // second after the call ends.
                await Task.Delay(1000);
            }
        }

        private Task CallStateChanged(CallStateChangeMessage state)
        {
            return ChangeCallState();
        }

        private async Task ChangeCallState()
        {
            var newState = _pttOverRtp.CallState;
            _callState = newState;

            // The caller is refreshed on every state change, not only at Start.
            SetCaller();

            switch (newState)
            {
                case CallState.InCallIdle:
                    // Without permission to record, the idle text becomes ListeningTo.
                    bool recordAudioAllowed = await _permissionsService.AudioRecordAllowedAsync();
                    PttText = recordAudioAllowed ? Resources.PushToTalkTo : Resources.ListeningTo;
                    // Green is used for idle and receiving, and red for waiting and transmitting.
                    PttColorDark = _colorsService.DarkGreen;
                    PttColorLight = _colorsService.LightGreen;
                    Transmitting = false;

                    break;
                case CallState.InCallReceiving:
                    PttText = Resources.Receiving;
                    PttColorDark = _colorsService.DarkGreen;
                    PttColorLight = _colorsService.LightGreen;
                    Transmitting = true;
                    break;
                case CallState.InCallWaitingForGoAhead:
                    PttText = Resources.ConnectingTo;
                    PttColorDark = _colorsService.DarkRed;
                    PttColorLight = _colorsService.LightRed;
                    Transmitting = false;
                    break;
                case CallState.InCallTransmitting:
                    PttText = Resources.TalkingTo;
                    PttColorDark = _colorsService.DarkRed;
                    PttColorLight = _colorsService.LightRed;
                    Transmitting = true;
                    break;
                case CallState.Idle:
                    // Idle and NotConnected both stop the timer and close all modals; other
                    // states, such as StartingCall, change nothing.
                    _callInProgress = false;
                    await PopAllModal();
                    break;
                case CallState.NotConnected:
                    _callInProgress = false;
                    await PopAllModal();
                    break;
            }
        }

        public IAsyncCommand<object> PttUp => new AsyncCommand<object>((p) => DoTouchAction(TouchType.Up, true), nameof(PttUp), _logger);

        public IAsyncCommand<object> PttDown => new AsyncCommand<object>((p) => DoTouchAction(TouchType.Down, true), nameof(PttDown), _logger);

        private async Task DoTouchAction(TouchType touchType, bool pttButton)
        {
            // Permission is checked on release as well as on press; a release without permission
            // only sends the error message.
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

        private async Task ConfirmEndCall()
        {
            bool confirmed = await _confirmUserInteraction.Confirm(Resources.EndCallQuestion, "", Resources.End,
                Resources.Cancel);

            // The call ends only when the user picks End; Cancel leaves it running.
            if (confirmed)
            {
                await _pttOverRtp.EndCall();
            }
        }
    }
}
