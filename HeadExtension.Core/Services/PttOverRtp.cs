/*
 * Turns a radio command channel and an RTP audio stream into push-to-talk call handling. When the
 * app becomes active it subscribes to the command service's connection, invite, talk-intent,
 * receiving, group and zone events, and folds them into one CallState. That state is changed only
 * through ChangeCallState under a lock, which raises CallStateChanged and sends a
 * CallStateChangeMessage. PttDown and PttUp record the button in a reset event, unmute or mute
 * audio, and send Talk start or end requests through a one-slot semaphore; each re-checks the
 * button afterwards to catch up on presses made meanwhile. SetCurrentGroup serializes group
 * changes and waits for the radio to confirm them. Connecting resolves the address through the
 * address service, and OnDisconnected clears every per-call flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using HeadExtension.Core.Models;
using HeadExtension.Core.Services.CallMessages;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Rtp;
using HeadExtension.Core;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// Radio events are ignored while the state is NotConnected, so nothing leaks into the UI
    /// between a disconnect and the next Connected event.
    /// </summary>
    public class PttOverRtp : IPttOverRtp, IDisposable
    {
        private readonly Serilog.ILogger _logger;
        private readonly IRadioCommandService _radioCommandService;
        private readonly IMessenger _messenger;
        private readonly IRtpAudio _audio;
        private readonly IEditablePreferences _editablePreferences;
        private readonly IGroupsProvider _groupsProvider;
        private readonly IEmergencyService _emergencyService;
        private readonly IRadioAddressService _radioAddressService;
        /// <summary>
        /// Taken from the audio stream's local port in Connect and passed to the radio so it knows
        /// where to send RTP; GetPort returns it.
        /// </summary>
        private int _localPort;
        /// <summary>
        /// Keeps OnConnected from running twice for repeated Connected events; only OnDisconnected
        /// clears it.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Read without the lock through CallState; every write that raises notifications goes
        /// through ChangeCallState under _stateLock.
        /// </summary>
        private volatile CallState _callState;
        private bool _individualCallInProgress;
        /// <summary>
        /// Fixed remote port handed to the command service's Connect alongside the radio address.
        /// </summary>
        private const int COMMAND_PORT = 5683;
        /// <summary>
        /// One slot, so only one SetCurrentGroup runs its select-and-wait sequence at a time.
        /// </summary>
        private readonly SemaphoreSlim _changeChannelSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Address last passed to Connect; OnRadioAddressChanged compares against it to avoid
        /// reconnecting to the same radio.
        /// </summary>
        private string _radioIpAddress = "";
        /// <summary>
        /// Set while the user holds PTT; async handlers read it after awaits to decide whether they
        /// must catch up with a release or a new press.
        /// </summary>
        private readonly ManualResetEventSlim _pttDown = new ManualResetEventSlim();
        /// <summary>
        /// Tested with Wait(0), so a second PTT request returns at once instead of queueing; the
        /// request holding it re-checks _pttDown when done.
        /// </summary>
        private readonly SemaphoreSlim _pttRequestSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// The first activation always subscribes, even with background operation on; later
        /// activations subscribe only when background operation is off, because only then were the
        /// handlers removed on deactivation.
        /// </summary>
        private bool firstActivation = true;
        private readonly object _stateLock = new object();
        /// <summary>
        /// Combined with _txAudioAvailable by UpdateTransmittingState: either flag set means the
        /// call is transmitting.
        /// </summary>
        private bool _talkStatusActive;
        private bool _txAudioAvailable;
        /// <summary>
        /// Counter of group-change requests; a call that finds it moved on while waiting for the
        /// semaphore returns without selecting anything.
        /// </summary>
        private int _changeGroupRequestId;
        private string _talker;

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler GroupChanged;
        public event EventHandler ZoneChanged;
        public event EventHandler CallStateChanged;
        public event EventHandler<IncomingCallEventArgs> IncomingCall;
        public event EventHandler TalkerChanged;

        public GroupItemModel CurrentGroup { get; private set; }
        public DateTime CallStartTime { get; private set; }

        /// <summary>
        /// Calls action up to times times and stops at the first true, waiting after every failure,
        /// including the last. Example: times 3 and 500 ms gives at most three calls and about 1.5
        /// s of delay when all fail; times 0 returns false without calling.
        /// </summary>
        async Task<bool> Retry(Func<Task<bool>> action, int times, int backoffMilliseconds)
        {
            var attempt = 0;

            while (attempt < times)
            {
                if (await action()) return true;
                await Task.Delay(backoffMilliseconds);
                attempt++;
            }

            return false;
        }

        /// <summary>
        /// Returns null while no radio id is known; otherwise looks the group up by the command
        /// service's current group index, zone and radio.
        /// </summary>
        GroupItemModel GetCurrentGroup()
        {
            if (_radioCommandService.CurrentRadioId == null) return null;
            return _groupsProvider.GetGroup(_radioCommandService.CurrentGroupIndex, _radioCommandService.CurrentZoneId, _radioCommandService.CurrentRadioId); ;
        }

        // Public API
        public async Task<bool> SetCurrentGroup(string zoneId, int groupId)
        {
            // Holds the handler so finally can detach it on every exit path, including the early
            // returns before it is created.
            EventHandler onCurrentGroupChanged = null;
            try
            {
                // Taken before waiting for the semaphore. If three calls queue up, the first two
                // see a newer id once they get the semaphore and return true, so only the latest
                // target is selected.
                _changeGroupRequestId++;
                var requestId = _changeGroupRequestId;

                await _changeChannelSemaphore.WaitAsync();

                if (_changeGroupRequestId != requestId)
                {
                    return true;
                }

                var currentGroup = GetCurrentGroup();

                // Already on the requested group: reports success without sending anything to the
                // radio.
                if (currentGroup != null && currentGroup.Matches(zoneId, groupId))
                {
                    return true;
                }

                // Starts with one slot and is taken at once, so the later WaitAsync blocks until
                // the handler releases it.
                using (var groupChangedSemaphore = new SemaphoreSlim(1))
                {
                    await groupChangedSemaphore.WaitAsync();

                    // Releases only when the radio reports the requested zone and group; changes
                    // to any other group are ignored and the wait goes on.
                    onCurrentGroupChanged = (object o, EventArgs args) =>
                    {
                        var currentGroup = GetCurrentGroup();
                        if (currentGroup != null && currentGroup.Matches(zoneId, groupId))
                        {
                            try
                            {
                                groupChangedSemaphore.Release();
                            }
                            catch (ObjectDisposedException)
                            {
                                // The wait has ended and the semaphore is gone.
                            }
                        }
                    };

                    // Attached before SelectGroup is sent, so a change event that arrives while
                    // the command is still being sent is not missed.
                    _radioCommandService.CurrentGroupChanged += onCurrentGroupChanged;

                    // Up to three select attempts 500 ms apart; this covers sending the command,
                    // not the radio confirming the change.
                    var success = await Retry(() => _radioCommandService.SelectGroup(zoneId, groupId), 3, 500);

                    if (!success)
                    {
                        GroupItemModel groupItemModelNotComplete = null;
                        if (this._radioCommandService.CurrentRadioId != null)
                        {
                            groupItemModelNotComplete = _groupsProvider.GetGroup(groupId, zoneId, this._radioCommandService.CurrentRadioId);
                        }

                        // The group may not be known for this radio, in which case the error names
                        // it as unknown.
                        RaiseError(string.Format(Properties.Resources.FailedToChangeTo, groupItemModelNotComplete?.Name ?? "unknown"));
                        _logger.Warning($"Failed to change channel to {groupId}");
                        return false;
                    }

                    // Waits up to 10 s for the handler's release; false means the radio never
                    // reported the requested group.
                    var groupChanged = await groupChangedSemaphore.WaitAsync(10000);
                    if (!groupChanged)
                    {
                        GroupItemModel groupItemModelTimeout = null;
                        if (this._radioCommandService.CurrentRadioId != null)
                        {
                            groupItemModelTimeout = _groupsProvider.GetGroup(groupId, zoneId, this._radioCommandService.CurrentRadioId);
                        }
                        RaiseError(string.Format(Properties.Resources.FailedToChangeTo, groupItemModelTimeout?.Name));
                        _logger.Warning("Gave up waiting for channel change after 10000 ms");
                    }

                    return groupChanged;
                }
            }
            finally
            {
                // The handler is removed on every exit path; an event already under way when the
                // semaphore is disposed finds it gone and does nothing.
                if (onCurrentGroupChanged != null)
                {
                    _radioCommandService.CurrentGroupChanged -= onCurrentGroupChanged;
                }

                _logger.Information($"[SetCurrentGroup] Releasing lock for ChannelChanged Semaphore GroupId {groupId}");
                // Released on every path, including the superseded and already-selected early
                // returns, so the next queued request can go on.
                _changeChannelSemaphore.Release();
            }
        }

        public string CurrentZoneId => _radioCommandService.CurrentZoneId;
        public string CurrentRadioId => _radioCommandService.CurrentRadioId;
        public IndividualItemModel CurrentIndividual { get; set; }

        // Constructor
        public PttOverRtp(
            IRadioCommandService commandChannel,
            IRtpAudio audio,
            IEditablePreferences editablePreferences,
            Serilog.ILogger logger,
            IGroupsProvider groupsProvider,
            IMessenger messenger,
            IEmergencyService emergencyService,
            IRadioAddressService radioAddressService
        )
        {
            _logger = logger;
            _radioCommandService = commandChannel;
            _audio = audio;
            _editablePreferences = editablePreferences;
            _groupsProvider = groupsProvider;
            _messenger = messenger;
            _emergencyService = emergencyService;
            _radioAddressService = radioAddressService;

            // Only the app-state subscription is made here; radio event handlers are attached in
            // OnAppStateChanged once the app is active.
            _messenger.Subscribe<AppStateChangeMessage>(this, OnAppStateChanged);
        }

        /// <summary>
        /// Outside a call the state is left as it is. In a call, either flag set gives
        /// InCallTransmitting; with both cleared, InCallTransmitting drops to InCallIdle and other
        /// in-call states stay.
        /// </summary>
        private void UpdateTransmittingState()
        {
            ChangeCallState(callState =>
            {
                if (!IsInCall(CallState))
                {
                    return callState;
                }
                if (_talkStatusActive || _txAudioAvailable)
                {
                    return CallState.InCallTransmitting;
                }
                else if (CallState == CallState.InCallTransmitting)
                {
                    return CallState.InCallIdle;
                }
                else
                {
                    return callState;
                }
            });
        }

        private void OnTxAudioAvailableChanged(object sender, bool txAudioAvailable)
        {
            _txAudioAvailable = txAudioAvailable;
            UpdateTransmittingState();
        }

        private void GroupsProvider_CurrentGroupSynced(object sender, EventArgs e)
        {
            CurrentGroupChanged();
        }

        private void RadioCommandService_CurrentGroupChanged(object sender, EventArgs e)
        {
            CurrentGroupChanged();
        }

        /// <summary>
        /// Both the radio and the groups provider report group changes, and both are ignored until
        /// the connection is up.
        /// </summary>
        private void CurrentGroupChanged()
        {
            if (CallState == CallState.NotConnected)
            {
                return;
            }

            SelectCurrentGroup();
        }

        private void SelectCurrentGroup()
        {
            if (_radioCommandService.CurrentRadioId == null) return;
            // GroupChanged is raised even when the looked-up group is the same as before.
            CurrentGroup = _groupsProvider.GetGroup(_radioCommandService.CurrentGroupIndex, _radioCommandService.CurrentZoneId, _radioCommandService.CurrentRadioId);
            GroupChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RadioCommandService_CurrentZoneChanged(object sender, EventArgs e)
        {
            if (CallState == CallState.NotConnected)
            {
                return;
            }
            ZoneChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A new RTP port from the radio is applied before the audio stream is started again, so
        /// audio goes to the port just announced.
        /// </summary>
        private async void RadioCommandService_RtpPort(object sender, EventArgs<int> e)
        {
            _audio.RemotePort = e.Data;
            await _audio.Start();
        }

        /// <summary>
        /// With background operation on, handlers stay attached when the app is deactivated, so
        /// later activations skip subscribing and connecting to avoid duplicate handlers. With it
        /// off, every deactivation detaches, stops audio and the command service, and every
        /// activation attaches and reconnects.
        /// </summary>
        private async void OnAppStateChanged(AppStateChangeMessage message)
        {
            if (message.Active)
            {
                if (!_editablePreferences.BackgroundOperationEnabled || firstActivation)
                {
                    firstActivation = false;
                    _radioCommandService.Connected += RadioCommandService_Connected;
                    _radioCommandService.Disconnected += RadioCommandService_Disconnected;
                    _radioCommandService.Receiving += RadioCommandService_Receiving;
                    _radioCommandService.ReceivingFinished += RadioCommandService_ReceivingFinished;
                    _radioCommandService.Invite += RadioCommandService_Invite;
                    _radioCommandService.CallEnded += RadioCommandService_CallEnded;
                    _radioCommandService.TalkIntentStatusChanged += RadioCommandService_TalkIntentStatusChanged;
                    _radioCommandService.RtpPort += RadioCommandService_RtpPort;
                    _radioCommandService.CurrentZoneChanged += RadioCommandService_CurrentZoneChanged;
                    _radioCommandService.CurrentGroupChanged += RadioCommandService_CurrentGroupChanged;
                    _radioCommandService.TxAudioAvailableChanged += OnTxAudioAvailableChanged;
                    _groupsProvider.CurrentGroupSynced += GroupsProvider_CurrentGroupSynced;
                    _radioAddressService.RadioAddressChanged += OnRadioAddressChanged;

                    try
                    {
                        // Audio start and connecting run together; only a UdpClientException is
                        // caught here and turned into an error message and a disconnect.
                        var startingAudio = _audio.Start();
                        var connecting = StartConnecting();
                        await Task.WhenAll(startingAudio, connecting);
                    }
                    catch (UdpClientException e)
                    {
                        RaiseError(e.Message);
                        _logger.Warning(e, "Exception occured while trying to connect");
                        OnDisconnected();
                    }
                }
            }
            else
            {
                if (_pttDown.IsSet)
                {
                    // A held PTT is released when the app leaves the foreground; the returned task
                    // is not awaited.
                    PttUp();
                }

                if (!_editablePreferences.BackgroundOperationEnabled)
                {
                    _radioCommandService.Connected -= RadioCommandService_Connected;
                    _radioCommandService.Disconnected -= RadioCommandService_Disconnected;
                    _radioCommandService.Receiving -= RadioCommandService_Receiving;
                    _radioCommandService.ReceivingFinished -= RadioCommandService_ReceivingFinished;
                    _radioCommandService.Invite -= RadioCommandService_Invite;
                    _radioCommandService.CallEnded -= RadioCommandService_CallEnded;
                    _radioCommandService.TalkIntentStatusChanged -= RadioCommandService_TalkIntentStatusChanged;
                    _radioCommandService.RtpPort -= RadioCommandService_RtpPort;
                    _radioCommandService.CurrentZoneChanged -= RadioCommandService_CurrentZoneChanged;
                    _radioCommandService.CurrentGroupChanged -= RadioCommandService_CurrentGroupChanged;
                    _radioCommandService.TxAudioAvailableChanged -= OnTxAudioAvailableChanged;
                    _groupsProvider.CurrentGroupSynced -= GroupsProvider_CurrentGroupSynced;
                    _radioAddressService.RadioAddressChanged -= OnRadioAddressChanged;

                    _audio.Stop();
                    await _radioCommandService.Stop();
                    OnDisconnected();
                }
            }
        }

        /// <summary>
        /// While PTT is held, audio is muted and a pending go-ahead becomes a floor-denied error
        /// and InCallIdle. Released while transmitting also gives InCallIdle. A call still
        /// starting, held or not, reports a failed start and goes back to Idle.
        /// </summary>
        private void TalkIntentStatusInhibited()
        {
            ChangeCallState(callState =>
            {
                if (_pttDown.IsSet)
                {
                    _audio.Mute();

                    if (CallState == CallState.InCallWaitingForGoAhead)
                    {
                        RaiseError(Properties.Resources.FloorDenied);
                        return CallState.InCallIdle;
                    }
                }

                if (!_pttDown.IsSet && CallState == CallState.InCallTransmitting)
                {
                    return CallState.InCallIdle;
                }
                else if (CallState == CallState.StartingCall)
                {
                    RaiseError(Properties.Resources.FailedToStartCall);
                    return CallState.Idle;
                }

                return callState;
            });
        }

        /// <summary>
        /// If the radio grants talk after the button has been released, PttUp sends the end request
        /// instead of entering the transmitting state.
        /// </summary>
        private async Task TalkIntentStatusActive()
        {
            if (!_pttDown.IsSet)
            {
                // Catch-up with the unexpected state
                await PttUp();
                return;
            }

            _talkStatusActive = true;
            UpdateTransmittingState();
        }

        private async void RadioCommandService_TalkIntentStatusChanged(object sender, EventArgs e)
        {
            if (CallState == CallState.NotConnected)
            {
                return;
            }

            // Unknown and Queued leave the state untouched; the call stays waiting until Active or
            // Inhibited arrives.
            var status = _radioCommandService.TalkIntentStatus;
            switch (status)
            {
                case TalkIntentStatus.Active:
                    await TalkIntentStatusActive();
                    break;
                case TalkIntentStatus.Inactive:
                    // The state is re-evaluated only when released and transmitting; if tx audio
                    // is still available it stays InCallTransmitting.
                    _talkStatusActive = false;
                    if (!_pttDown.IsSet && CallState == CallState.InCallTransmitting)
                    {
                        UpdateTransmittingState();
                    }
                    break;
                case TalkIntentStatus.Inhibited:
                    TalkIntentStatusInhibited();
                    break;
                case TalkIntentStatus.Unknown:
                    break;
                case TalkIntentStatus.Queued:
                    break;
                default:
                    _logger.Debug($"Unhandled TalkIntentStatus {status}");
                    break;
            }
        }

        private void RadioCommandService_CallEnded(object sender, EventArgs e)
        {
            if (CallState == CallState.NotConnected)
            {
                return;
            }
            _logger.Debug("CallEnded");

            // An index of -1 leaves CurrentGroup as it is; any other index refreshes it from the
            // radio.
            if (_radioCommandService.CurrentGroupIndex != -1)
            {
                SelectCurrentGroup();
            }
            _individualCallInProgress = false;
            // Every call end, individual or group, returns the state to Idle.
            ChangeCallState(callState =>
            {
                return CallState.Idle;

            });
        }

        private void RadioCommandService_Invite(object sender, EventArgs<Invite> e)
        {
            if (CallState == CallState.NotConnected)
            {
                return;
            }
            var invite = e.Data;
            // An invite without a destination address is handled as a group call.
            var identType = invite.DestinationAddress?.IdentType ?? IdentType.Group;

            if (identType == IdentType.Individual)
            {
                var peerAddress = e.Data.SourceAddress;
                // A locally started call labels the callee from the destination; an incoming one
                // labels the caller from the source.
                var label = invite.OriginatedLocally ? invite.DestinationAddress?.Label : peerAddress?.Label;
                var identities = invite.OriginatedLocally ? invite.DestinationAddress?.Identities : peerAddress?.Identities;
                CurrentIndividual = new IndividualItemModel(label, identities);

                ChangeCallState(callState =>
                {

                    // In emergency mode the individual call is joined at once with no prompt and
                    // no message.
                    if (_emergencyService.EmergencyMode)
                    {
                        _individualCallInProgress = true;
                        return (CallState.InCallIdle, () => { });
                    }

                    if (invite.NeedsAccepting)
                    {
                        // Raised by ChangeCallState after the new state is stored and announced,
                        // so listeners already see IncomingNeedsAnswering.
                        Action raiseIncomingCall = () =>
                        {
                            IncomingCall?.Invoke(this, new IncomingCallEventArgs(identType, e.Data?.SourceAddress?.Label, e.Data?.SourceAddress?.Identities ?? new string[] { }));
                        };

                        return (CallState.IncomingNeedsAnswering, raiseIncomingCall);
                    }
                    else
                    {
                        _individualCallInProgress = true;
                        return (CallState.InCallIdle, ShowIndividualCall);
                    }

                });
            }
            else if (identType == IdentType.Group)
            {
                _logger.Debug($"Group Invite: State: {CallState}");
                var identities = invite.DestinationAddress?.Identities ?? new string[] { };
                GroupItemModel currentGroup = null;
                if (this.CurrentRadioId != null)
                {
                    // The group is matched by the invite's identities in the current zone; with no
                    // match a placeholder with GroupId -1 is built from the invite label.
                    currentGroup = _groupsProvider.GetGroup(CurrentZoneId, this.CurrentRadioId, identities);
                }
                if (currentGroup == null)
                {
                    currentGroup = new GroupItemModel
                    {
                        Name = invite.DestinationAddress?.Label ?? "",
                        Identities = identities,
                        GroupId = -1,
                        ZoneId = CurrentZoneId
                    };
                }
                CurrentGroup = currentGroup;
                // Only calls started elsewhere and outside emergency mode raise IncomingCall.
                if (!invite.OriginatedLocally && !_emergencyService.EmergencyMode)
                {
                    IncomingCall?.Invoke(this, new IncomingCallEventArgs(identType, CurrentGroup.Name, CurrentGroup.Identities));
                }

                // The event is raised with the command service as sender, not this instance.
                if (!_emergencyService.EmergencyMode) GroupChanged?.Invoke(sender, EventArgs.Empty);

                ChangeCallState(callState =>
                {

                    // Our own pending start becomes a wait for the go-ahead; a transmitting call
                    // stays as it is and every other state becomes InCallIdle.
                    if (CallState == CallState.StartingCall)
                        return CallState.InCallWaitingForGoAhead;
                    if (CallState != CallState.InCallTransmitting)
                        return CallState.InCallIdle;
                    return callState;
                });
            }
            else
            {
                // The handler runs synchronously, so this exception reaches the code that raised
                // the Invite event.
                throw new NotSupportedException("Unrecognized IdentType");
            }

        }
        public bool IndivdualCallInProgress => _individualCallInProgress;

        public bool EmergencyCallInProgress => _emergencyService.EmergencyMode;
        private void ShowIndividualCall()
        {
            _messenger.Send(new IndividualCallStartMessage(this));
        }

        private void RaiseError(string message)
        {
            _messenger.Send(new ErrorMessage(this, message));
        }

        /// <summary>
        /// The call is marked in progress and InCallIdle before the answer is sent, whatever the
        /// radio's reply.
        /// </summary>
        public Task AcceptIndividualCall()
        {
            _individualCallInProgress = true;
            ChangeCallState(_ =>
            {
                return CallState.InCallIdle;
            });
            return _radioCommandService.AnswerCall();
        }

        public Task RejectIndividualCall()
        {
            return _radioCommandService.RejectCall();
        }

        /// <summary>
        /// The setter writes the field directly, with no lock and no notifications; ChangeCallState
        /// is the path that raises events.
        /// </summary>
        public CallState CallState { get => _callState; set => _callState = value; }

        private void RadioCommandService_Receiving(object sender, EventArgs<Talker> eventArgs)
        {
            if (CallState == CallState.NotConnected)
            {
                return;
            }

            // The talker id is set before the state change, so CallStateChanged listeners can
            // already read it.
            Talker = eventArgs.Data.Id;
            // Any connected state, including Idle, becomes InCallReceiving while someone else
            // talks.
            ChangeCallState(_ =>
            {
                return CallState.InCallReceiving;
            });
        }

        public bool IsInCall(CallState state)
        {
            return state == CallState.InCallIdle ||
                state == CallState.InCallReceiving ||
                state == CallState.InCallTransmitting ||
                state == CallState.InCallWaitingForGoAhead;
        }

        /// <summary>
        /// The callback runs under _stateLock with the current state. An unchanged result does
        /// nothing; otherwise the state is stored, CallStartTime stamped when a call becomes
        /// available (Idle to StartingCall stamps it, InCallIdle to InCallReceiving does not), and
        /// listeners are notified while the lock is still held.
        /// </summary>
        public void ChangeCallState(Func<CallState, CallState> changeStateCallback)
        {
            lock (_stateLock)
            {
                var oldState = _callState;
                var newState = changeStateCallback(oldState);
                if (newState == oldState)
                {
                    return;
                }

                _logger.Debug($"CallState: {oldState} -> {newState}");
                _callState = newState;
                if (!IsCallAvailable(oldState) && IsCallAvailable(newState))
                {
                    CallStartTime = DateTime.Now;
                }
                CallStateChanged?.Invoke(this, EventArgs.Empty);
                _messenger.Send(new CallStateChangeMessage(this, _callState));
            }
        }

        /// <summary>
        /// Same as the other overload, but the side effect always runs inside the lock: at once
        /// when the state is unchanged, and after the notifications when it changed.
        /// </summary>
        public void ChangeCallState(Func<CallState, (CallState, Action)> changeStateCallback)
        {
            lock (_stateLock)
            {
                var oldState = _callState;
                var (newState, sideEffect) = changeStateCallback(oldState);
                if (newState == oldState)
                {
                    sideEffect();
                    return;
                }

                _logger.Debug($"CallState: {oldState} -> {newState}");
                _callState = newState;
                if (!IsCallAvailable(oldState) && IsCallAvailable(newState))
                {
                    CallStartTime = DateTime.Now;
                }
                CallStateChanged?.Invoke(this, EventArgs.Empty);
                _messenger.Send(new CallStateChangeMessage(this, _callState));
                sideEffect();
            }
        }

        /// <summary>
        /// StartingCall and every in-call state count as available, so CallStartTime is set when
        /// the user first presses PTT from Idle.
        /// </summary>
        private bool IsCallAvailable(CallState callState)
        {
            return callState != CallState.NotConnected &&
                   callState != CallState.Idle &&
                   callState != CallState.IncomingNeedsAnswering;
        }

        /// <summary>
        /// TalkerChanged fires only on a real change; ReceivingFinished sets the empty string.
        /// </summary>
        public string Talker
        {
            get => _talker; private set
            {
                if (_talker != value)
                {
                    _talker = value;
                    TalkerChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void RadioCommandService_ReceivingFinished(object sender, EventArgs eventArgs)
        {
            if (CallState == CallState.NotConnected)
            {
                return;
            }

            Talker = "";
            // Only InCallReceiving falls back to InCallIdle; Idle and every other state stay.
            ChangeCallState(callState =>
           {
               if (_callState == CallState.Idle)
               {
                   return callState;
               }
               else if (callState == CallState.InCallReceiving)
               {
                   return CallState.InCallIdle;
               }
               else
               {
                   return callState;
               }
           });

        }

        public virtual async Task Connect(string ipAddress)
        {
            try
            {
                // The audio stream's local port is parsed and sent to the radio as the RTP receive
                // port; only IO and UDP client exceptions below become a disconnect.
                _localPort = Int32.Parse(_audio.GetLocalPort());
                await _radioCommandService.Connect(ipAddress, COMMAND_PORT, _localPort, _editablePreferences.DeviceName);
            }
            catch (System.IO.IOException e)
            {
                _logger.Warning(e.ToString());
                OnDisconnected();
            }
            catch (UdpClientException e)
            {
                _logger.Warning(e.ToString());
                OnDisconnected();
            }

        }

        /// <summary>
        /// With no address given, the address service is asked; if it has none, nothing is
        /// connected and the state is left as it is.
        /// </summary>
        private async Task StartConnecting(string address = null)
        {
            if (address == null)
            {
                address = GetIPAddress();
            }

            if (address == null)
            {
                return;
            }

            _radioIpAddress = address;
            _logger.Debug("StartConnecting");
            await Connect(_radioIpAddress);
        }


        private string GetIPAddress()
        {
            return _radioAddressService.RadioAddress;
        }

        /// <summary>
        /// Reconnects only when the resolved address differs from the one last used.
        /// </summary>
        private async void OnRadioAddressChanged(object sender, EventArgs e)
        {
            var newRadioIPAddress = GetIPAddress();
            if (newRadioIPAddress != _radioIpAddress)
            {
                await StartConnecting(newRadioIPAddress);
            }
        }

        private void RadioCommandService_Connected(object sender, EventArgs e)
        {

            if (!_connected)
            {
                OnConnected();
            }

        }

        /// <summary>
        /// A new connection always starts from Idle, whatever state the last session ended in.
        /// </summary>
        private void OnConnected()
        {
            _connected = true;
            _logger.Debug("connected");

            ChangeCallState(_ =>
            {
                return CallState.Idle;
            });

            Connected?.Invoke(this, EventArgs.Empty);

        }

        private void RadioCommandService_Disconnected(object sender, EventArgs e)
        {
            OnDisconnected();

        }

        /// <summary>
        /// Clears every call flag, mutes audio and forgets a held PTT, so the next session starts
        /// with the button up and the state NotConnected.
        /// </summary>
        private void OnDisconnected()
        {
            _logger.Debug("disconnected");
            _connected = false;
            _individualCallInProgress = false;
            _talkStatusActive = false;
            _txAudioAvailable = false;
            _audio.Mute();
            _pttDown.Reset();
            ChangeCallState(_ =>
            {
                return CallState.NotConnected;
            });
            Disconnected?.Invoke(this, EventArgs.Empty);

        }

        /// <summary>
        /// The press is recorded and audio unmuted before the semaphore check, so a press during
        /// another request is picked up when that request re-checks _pttDown.
        /// </summary>
        public async Task PttDown()
        {
            _logger.Debug($"PttDown  CallState: {CallState}");

            _pttDown.Set();
            _audio.Unmute();

            // The SSRC is read before the request so the start names the stream that was current
            // when the button went down.
            var originalSsrc = _audio.SsrcIdentifier;
            if (!_pttRequestSemaphore.Wait(0))
            {
                return;
            }

            var originalCallState = CallState;
            // Idle starts a new call; any in-call state asks for the floor; NotConnected,
            // IncomingNeedsAnswering and already pending states are left as they are.
            ChangeCallState(callState =>
            {
                if (callState == CallState.Idle)
                {
                    return CallState.StartingCall;
                }
                else if (callState == CallState.InCallIdle || callState == CallState.InCallTransmitting || callState == CallState.InCallReceiving)
                {
                    return CallState.InCallWaitingForGoAhead;
                }

                return callState;
            });
            _logger.Debug("PttDown Got request semaphore");
            try
            {
                var success = await _radioCommandService.Send(new Talk { TalkType = TalkType.Start, SsrcIdentifier = originalSsrc });
                if (!success)
                {
                    // A failure is only reported if the user is still holding the button.
                    if (_pttDown.IsSet)
                    {
                        RaiseError(Properties.Resources.FailedToStartCall);
                    }
                    // Goes back to the state before the press only if the request is still
                    // pending; a state already changed by a radio event is kept.
                    ChangeCallState(callState =>
                    {
                        if (IsPttPending(CallState))
                        {
                            return originalCallState;
                        }
                        else
                        {
                            return callState;
                        }
                    });
                }
            }
            finally
            {
                _logger.Debug("PttDown releasing request semaphore");
                _pttRequestSemaphore.Release();
            }

            // Released while the start request was in flight: the end request is sent now so the
            // radio does not keep the floor.
            if (!_pttDown.IsSet)
            {
                await PttUp();
            }
        }

        private bool IsPttPending(CallState callState)
        {
            return callState == CallState.StartingCall ||
                callState == CallState.InCallWaitingForGoAhead;
        }

        public virtual async Task PttUp()
        {
            _logger.Debug($"PttUp  CallState: {CallState}");

            _pttDown.Reset();

            // skip muting when PTT is requested during emergency mode to avoid collision and
            // cutting the audio on outgoing stream
            if (!_emergencyService.EmergencyMode)
            {
                _audio.Mute();
            }

            // don't request end of transmit (TalkEnd) right now if another request is already in progress
            // PttDown or PttUp operation will be called again to pick up last state change
            if (!_pttRequestSemaphore.Wait(0))
            {
                return;
            }

            _logger.Debug("PttUp got request semaphore");
            try
            {
                // Ends the talk for the SSRC current now, which can differ from the one PttDown
                // sent.
                var success = await _radioCommandService.Send(new Talk { TalkType = TalkType.End, SsrcIdentifier = _audio.SsrcIdentifier });
                if (!success)
                {
                    if (!_pttDown.IsSet)
                    {
                        RaiseError(Properties.Resources.FailedToEndPtt);
                    }
                    // On failure the state is left unchanged and the button is not re-checked.
                    return;
                }
            }
            finally
            {
                _logger.Debug("PttUp releasing request semaphore");
                _pttRequestSemaphore.Release();
            }

            if (_pttDown.IsSet)
            {
                // Pressed again while the end request was in flight, so a new start is sent.
                await PttDown();
            }
            else
            {
                // A call still starting goes back to Idle; transmitting or waiting for the
                // go-ahead becomes InCallIdle.
                ChangeCallState(callState =>
                {
                    if (callState == CallState.StartingCall)
                    {
                        return CallState.Idle;
                    }
                    else if (callState == CallState.InCallTransmitting || callState == CallState.InCallWaitingForGoAhead)
                    {
                        return CallState.InCallIdle;
                    }

                    return callState;
                });
            }
        }

        public bool IsConnected()
        {
            return _connected;
        }

        public int GetPort()
        {
            return _localPort;
        }

        public async Task EndCall()
        {
            // Nothing to hang up outside a call; on success the state change comes later through
            // the CallEnded event.
            if (CallState == CallState.NotConnected ||
                CallState == CallState.Idle)
            {
                return;
            }
            var success = await _radioCommandService.Send(new Bye());
            if (!success)
            {
                RaiseError(Properties.Resources.FailedToEndCall);
            }
        }

        /// <summary>
        /// Releases the semaphores and the reset event; event subscriptions are not removed here.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                _changeChannelSemaphore.Dispose();
                _pttDown.Dispose();
                _pttRequestSemaphore.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
