/*
 * Keeps a CoAP session with a radio: Connect registers a client on the radio's hx resource, learns
 * the radio-control port, then ConnectionWorker sends a heartbeat POST to the registration
 * resource about every third of the inactivity timeout. After each good heartbeat, CheckObservers
 * rebuilds any lost observation of the talk, active-sessions, emergency, comms, comms-selector,
 * session and talker resources, and their protobuf notifications become the public events.
 * Observers that fail or get an error response set their field to null, so the next heartbeat
 * re-observes them. Network changes and socket errors only set _restartRequested; the worker then
 * exits and Connect recreates the endpoint and registers again, until Stop clears _running.
 * Commands go through SendRequest, which tracks each request so a disconnect can cancel it.
 */
using CoAP;
using CoAP.Log;
using CoAP.Net;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Protobuf;
using HeadExtension.Core.Services.CallMessages;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Garteno.Coap;
using CoapClient = Garteno.Coap.CoapClient;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// Events are raised from inside observer callbacks and from the connection loop, so a handler
    /// runs within the CoAP notification or heartbeat that produced it.
    /// </summary>
    public class CoapService : IRadioCommandService
    {
        public event EventHandler CallEnded;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<EventArgs<CallMessages.Invite>> Invite;
        public event EventHandler<EventArgs<CallMessages.Talker>> Receiving;
        public event EventHandler ReceivingFinished;
        public event EventHandler<EventArgs<int>> RtpPort;
        public event EventHandler RadioBusy;
        public event EventHandler EmergencyCallStarted;
        public event EventHandler EmergencyCallEnded;
        public event EventHandler EmergencySupportChanged;
        public event EventHandler CurrentZoneChanged;
        public event EventHandler CurrentGroupChanged;
        public event EventHandler TalkIntentStatusChanged;
        public event EventHandler<bool> TxAudioAvailableChanged;

        /// <summary>
        /// Every Request made by BuildRequest is added here under _activeRequestsLock. SendRequest
        /// removes its own request when it finishes, and CancelAllRequests cancels and clears
        /// whatever is left when the connection drops.
        /// </summary>
        private readonly List<Request> _activeRequests = new List<Request>();
        private readonly object _activeRequestsLock = new object();

        /// <summary>
        /// Holds "/" plus the active session's location path, or "" when there is no session.
        /// Session and talker callbacks capture the uri they were created for and compare it with
        /// this field, so notifications from an earlier session are ignored.
        /// </summary>
        private string _sessionUri = string.Empty;
        private string _hxBaseUri = string.Empty;
        /// <summary>
        /// Stays empty until GetRadioControlUri succeeds during Register, because the radio reports
        /// the radio-control CoAP port, and that port can change between registrations.
        /// </summary>
        private string _radioControlBaseUri = string.Empty;
        private string _unifyVehicleAddress = string.Empty;

        private readonly Serilog.ILogger _logger;
        private readonly ProtobufConvert _protobufConvert;
        private readonly IMessenger _messenger;

        /// <summary>
        /// Nullable so that the first emergency notification after ResetContext never equals the
        /// stored value and always raises EmergencyCallStarted or EmergencyCallEnded.
        /// </summary>
        private bool? _isInEmergency;
        private bool _emergencySupported;

        private string _currentZoneId;
        private string _clientRegistrationUri;
        private string _currentZoneLabel = "";
        /// <summary>
        /// Starts at -1, but ResetContext sets it to 0 on every registration attempt and
        /// disconnect.
        /// </summary>
        private int _currentGroupIndex = -1;
        private CommsSelectorInfo _commsSelectorInfo;
        private IntentStatus _lastIntentStatus;

        // Observables uris
        private string _talkBaseUri;
        /// <summary>
        /// "/" plus the comms resource's location path, or "" when no selector is known; it is
        /// exposed as CurrentZoneId and is re-observed by CheckObservers while it is non-empty.
        /// </summary>
        private string _commsSelectorUri = "";

        // Non-Observable uris
        private string _talkUri = "/talk";
        /// <summary>
        /// Base of the fallback talk resource used when the hx client talk resource answers
        /// NotFound.
        /// </summary>
        private const string _voiceUri = "/voice/v0";
        private const string _talkIntentUri = "/intent";
        private const string _sessionsActiveUri = "/voice/v0/sessions/active";
        private const string _talkerUri = "/talker";
        private const string _membershipUri = "/membership";
        private const string _hxUri = "/hx/v0";
        private const string _radioControlUri = "/radio-control";
        private const string _emergencyUri = "/emergency/v0";
        private const string _commsUri = "/comms/v0";

        /// <summary>
        /// Default per-request timeout for SendRequest; the heartbeat POST uses 8000 ms instead.
        /// </summary>
        private const int _timeoutMs = 2000;
        /// <summary>
        /// Sent to the radio in HxClient.InactivityTimeout; the worker sleeps 10 * 1000 / 3.0 =
        /// 3333.33, floored to 3333 ms, between heartbeats, so about three heartbeats fit in one
        /// timeout.
        /// </summary>
        private const int _inactivityTimeoutSeconds = 10;

        /// <summary>
        /// Together with _lastSessionNotification this remembers the last (session uri, status)
        /// pair that passed SessionResponse's filter, so repeated notifications raise no second
        /// Invite.
        /// </summary>
        private CallMessages.SipStatusCode? _lastStatus;
        private string _lastSessionNotification;

        private HxClient _hxClient;
        /// <summary>
        /// Changed by the constructor before any endpoint is created; every endpoint StartEndpoint
        /// builds uses it.
        /// </summary>
        private readonly CoapConfig _config = (CoapConfig)CoapConfig.Default;
        /// <summary>
        /// Auto-reset event used as an interruptible sleep in ConnectionWorker: a wait ends after
        /// its timeout or at once when ResetConnection sets it, and the set is consumed by that one
        /// wait.
        /// </summary>
        private EventWaitHandle _connectWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Nothing in this class sets it, so each wait in RetryWhileConnected lasts its full time.
        /// </summary>
        private EventWaitHandle _sleepWaitHandle = new ManualResetEvent(false);
        /// <summary>
        /// Starts true and is cleared at the top of each Connect pass; ConnectionWorker runs only
        /// while it is false, so setting it makes the worker exit and Connect rebuild the endpoint.
        /// </summary>
        private bool _restartRequested = true;
        /// <summary>
        /// The one endpoint that all observe clients and requests share. It is null between
        /// StopEndpoint and the next StartEndpoint, and BuildClient and ObserveTalker throw
        /// EndpointStoppedException in that gap.
        /// </summary>
        private IEndPoint _endpoint;

        private CoapClient _sessionClient;
        private CoapObserveRelation _sessionObserver;

        private CoapClient _talkerClient;
        private CoapObserveRelation _talkerObserver;

        private CoapClient _sessionsActiveClient;
        private CoapObserveRelation _sessionsActiveObserver;

        private CoapClient _talkClient;
        private CoapObserveRelation _talkObserver;

        private CoapClient _emergencyClient;
        private CoapObserveRelation _emergencyObserver;

        private CoapClient _commsClient;
        private CoapObserveRelation _commsObserver;

        private CoapClient _commsSelectorClient;
        private CoapObserveRelation _commsSelectorObserver;

        /// <summary>
        /// Set only by the connection loop and ResetConnection; while false, SendRequest returns
        /// null at once for any call with requiresConnection true.
        /// </summary>
        private bool _connected;
        private string _destAddress;
        private int _destPort;
        private int _localPort;
        private string _deviceName;

        /// <summary>
        /// Cleared by Stop; Connect's loop and ConnectionWorker check it after every await so a
        /// stop ends them at the next check.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Starts signalled so Stop does not block when Connect never ran; Connect resets it on
        /// entry and sets it when its loop ends.
        /// </summary>
        private readonly ManualResetEvent _stopped = new ManualResetEvent(true);

        private string _radioName;
        private TalkIntentStatus _talkIntentStatus;

        public CoapService(Serilog.ILogger logger, ProtobufConvert protobufConvert, IMessenger messenger)
        {
            _logger = logger;
            _protobufConvert = protobufConvert;
            _messenger = messenger;

            // Sets the CoAP library's log level, which covers all its logging and not only this
            // service.
            LogManager.Level = LogLevel.Error;
            // Retransmission settings: first ACK timeout 1000 ms, scaled by 1.1.
            _config.AckTimeout = 1000;
            _config.AckTimeoutScale = 1.1;
            _config.NotificationReregistrationBackoff = 0;
            _config.ObserveRefreshInterval = 5;
            // Network changes are handled by requesting a restart rather than acting here.
            _messenger.Subscribe<NetworkChangedMessage>(this, OnNetworkChanged);
        }

        /// <summary>
        /// Marks the link as down, cancels requests and observers and raises Disconnected, then
        /// sets the wait handle so a worker sleeping between heartbeats or register retries wakes
        /// at once.
        /// </summary>
        private void ResetConnection()
        {
            _connected = false;
            HandleDisconnect();
            _connectWaitHandle.Set();
        }

        private void StopEndpoint()
        {
            _endpoint?.Dispose();
            _endpoint = null;
        }

        /// <summary>
        /// Creates a fresh endpoint from _config and routes its socket errors to OnSocketError,
        /// which only requests a restart.
        /// </summary>
        private void StartEndpoint()
        {
            _endpoint = new CoAPEndPoint(0, _config);
            _endpoint.SocketErrorOccured += (sender, exception) =>
            {
                OnSocketError(exception);
            };
            _endpoint.Start();
        }

        /// <summary>
        /// Only sets a flag; ConnectionWorker notices it after its current await and exits, and
        /// Connect then recreates the endpoint and registers again.
        /// </summary>
        private void OnNetworkChanged(NetworkChangedMessage message)
        {
            _logger.Debug("Network changed");
            _restartRequested = true;
        }

        public string UnifyVehicleAddress => _unifyVehicleAddress;

        /// <summary>
        /// Handles notifications of the active-sessions resource: the location path names the
        /// current session, and a change of it re-observes or drops the session and talker
        /// observers.
        /// </summary>
        private async Task SessionActiveResponse(Response response)
        {
            // does not need to use the same code block as the other observable as we aren't supporting split horizon radio sessions
            try
            {
                if (response.StatusCode != StatusCode.Content)
                {
                    _logger.Debug("SessionActiveResponse error " + response.CodeString);
                    SessionsActiveObserveFail(CoapClient.FailReason.Rejected);
                    return;
                }

                // For example a location path "sessions/7" gives "/sessions/7", and an empty or
                // null path gives "".
                var uri = GetUriFragmentFromLocationPath(response.LocationPath);
                // An unchanged session needs no new observers; this also means CallEnded below
                // fires only on the change to an empty path, not on repeated empty notifications.
                if (_sessionUri == uri)
                {
                    return;
                }

                // Stored before the observers are built so their callbacks, which compare their
                // captured uri with _sessionUri, accept notifications for the new session.
                _sessionUri = uri;
                _logger.Debug("SessionActive URI: " + uri);
                if (string.IsNullOrEmpty(_sessionUri))
                {
                    //we have an empty session list
                    if (_talkerObserver != null)
                    {
                        await _talkerObserver.ProactiveCancel();
                    }
                    _talkerObserver = null;
                    if (_sessionObserver != null)
                    {
                        await _sessionObserver.ProactiveCancel();
                    }
                    _sessionObserver = null;
                }
                else
                {
                    // The session is observed before the talker; if either throws SocketException
                    // or OperationCanceledException, the catches below handle it and the other
                    // observer is left for CheckObservers to rebuild.
                    await ObserveSession(_sessionUri);
                    await ObserveTalker(_sessionUri);
                }

                // Tested on the raw path, which is empty exactly when _sessionUri was set to ""
                // above.
                if (string.IsNullOrEmpty(response.LocationPath))
                {
                    CallEnded?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (SocketException exception)
            {
                OnSocketError(exception);
            }
            catch (OperationCanceledException)
            {
                _logger.Warning("OperationCanceledException while processing active session");
            }
        }

        /// <summary>
        /// A failure from the observer of an earlier session is ignored, so it cannot null the
        /// observer of the current one; a null field makes CheckObservers observe the session
        /// again.
        /// </summary>
        private void SessionObserveFail(CoapClient.FailReason failReason, string uri)
        {
            if (uri != _sessionUri)
            {
                return;
            }
            _logger.Debug("Session Observer Failed: " + failReason.ToString());
            _sessionObserver = null;
        }

        private void TalkerObserveFail(CoapClient.FailReason failReason, string uri)
        {
            if (uri != _sessionUri)
            {
                return;
            }
            _logger.Debug("Talker Observer Failed: " + failReason.ToString());
            _talkerObserver = null;
        }

        private void TalkObserveFail(CoapClient.FailReason failReason)
        {
            _logger.Debug("Talk Observer Failed: " + failReason.ToString());
            _talkObserver = null;
        }

        /// <summary>
        /// Clearing _sessionUri makes the next active-sessions notification count as a change even
        /// if it names the same session, so the session and talker observers are built again.
        /// </summary>
        private void SessionsActiveObserveFail(CoapClient.FailReason failReason)
        {
            _logger.Debug("Sessions Active Observer Failed: " + failReason.ToString());
            _sessionsActiveObserver = null;
            _sessionUri = "";
        }

        private void EmergencyObserveFail(CoapClient.FailReason failReason)
        {
            _logger.Debug("Emergency Observer Failed: " + failReason.ToString());
            _emergencyObserver = null;
        }

        private void CommsObserveFail(CoapClient.FailReason failReason)
        {
            _logger.Debug("Comms Observer Failed: " + failReason.ToString());
            _commsObserver = null;

            // If the observer for the comms is lost, then the comms selectors must also have been lost
            _commsSelectorUri = "";
            _commsSelectorInfo = null;
        }
        /// <summary>
        /// Keeps _commsSelectorUri, so CheckObservers re-observes the same selector on the next
        /// heartbeat.
        /// </summary>
        private void CommsSelectorObserveFail(CoapClient.FailReason failReason)
        {
            _logger.Debug("Comms Selector Failed: " + failReason.ToString());
            _commsSelectorObserver = null;
            _commsSelectorInfo = null;
        }

        /// <summary>
        /// Turns a CoAP location path into a fragment that can be appended to a base uri: "a/b"
        /// becomes "/a/b", and null or "" stays "".
        /// </summary>
        private string GetUriFragmentFromLocationPath(string path)
            => string.IsNullOrEmpty(path) ? "" : "/" + path;

        private string GetRadioUriString(string path)
            => _radioControlBaseUri + path;

        private string GetHxUriString(string path)
            => _hxBaseUri + path;

        /// <summary>
        /// Needs _clientRegistrationUri from a successful Register; before that the fragment is
        /// null and the result is only the hx base plus path.
        /// </summary>
        private string GetHxClientUriString(string path)
            => _hxBaseUri + _clientRegistrationUri + path;

        private string GetUriStringForSession(string sessionUri, string path)
            => _radioControlBaseUri + sessionUri + path;

        private string GetUriStringForCurrentSession(string path)
            => _radioControlBaseUri + _sessionUri + path;

        /// <summary>
        /// The uri is captured in both callbacks so SessionResponse and SessionObserveFail can drop
        /// notifications once _sessionUri has moved on.
        /// </summary>
        private async Task ObserveSession(string uri)
        {
            _sessionObserver?.ReactiveCancel();
            _sessionClient = BuildClient(new Uri(GetUriStringForSession(uri, "")));
            _sessionObserver = await _sessionClient.AsyncObserve(
                response =>
                {
                    SessionResponse(response, uri);
                },
                failReason =>
                {
                    SessionObserveFail(failReason, uri);
                });
        }
        /// <summary>
        /// Same pattern as ObserveSession for the talker resource of the given session; the
        /// endpoint check gives a clear EndpointStoppedException, which Connect catches and answers
        /// by resetting the connection.
        /// </summary>
        private async Task ObserveTalker(string uri)
        {
            if (_endpoint == null)
            {
                throw new EndpointStoppedException("Cannot observe without an endpoint");
            }
            _talkerObserver?.ReactiveCancel();
            _talkerClient = BuildClient(new Uri(GetUriStringForSession(uri, _talkerUri)));
            _talkerClient.EndPoint = _endpoint;

            _talkerObserver = await _talkerClient.AsyncObserve(
                response =>
                {
                    TalkerResponse(response, uri);
                },
                failReason =>
                {
                    TalkerObserveFail(failReason, uri);
                });
        }

        /// <summary>
        /// Turns talker notifications into audio events: TxAudioAvailableChanged on each accepted
        /// notification, then ReceivingFinished when no receive audio is present or Receiving with
        /// the talker's name.
        /// </summary>
        private void TalkerResponse(Response response, string uri)
        {
            if (uri != _sessionUri)
            {
                return;
            }

            // A non-Content code is treated like an observe failure so CheckObservers re-observes
            // the talker later.
            if (response.StatusCode != StatusCode.Content)
            {
                _logger.Debug("TalkerResponse error " + response.CodeString);
                TalkerObserveFail(CoapClient.FailReason.Rejected, uri);
                return;
            }

            // A missing payload is deserialised as an empty message, so every field takes its
            // default.
            var talkerStatus = _protobufConvert.FromProtobuf<TalkerStatus>(response.Payload ?? new byte[] { });
            TxAudioAvailableChanged?.Invoke(this, talkerStatus.IsTxAudioAvailable ?? false);

            // No Receiving event is raised in this case, and ReceivingFinished is raised again on
            // each such notification.
            if (!talkerStatus.IsRxAudioAvailable)
            {
                ReceivingFinished?.Invoke(this, EventArgs.Empty);
                return;
            }


            var identity = talkerStatus.Identity;
            // The talker name falls back from the label to the first identity uri and then to
            // "Unknown", e.g. a missing label with uris ["x", "y"] gives "x".
            var name = identity?.Label ?? identity?.Uris?.FirstOrDefault() ?? "Unknown";

            var talker = new CallMessages.Talker(name);
            Receiving?.Invoke(this, new EventArgs<CallMessages.Talker>(talker));
        }

        /// <summary>
        /// Raises Invite for session notifications whose status is Ok, SessionInProgress or
        /// Ringing, once per distinct (session uri, status) pair; other statuses are ignored and
        /// wait for a later notification.
        /// </summary>
        private void SessionResponse(Response response, string uri)
        {
            SessionInfo sessionInfo = null;
            if (uri != _sessionUri)
            {
                return;
            }

            if (response.StatusCode != StatusCode.Content)
            {
                _logger.Debug("SessionResponse error " + response.CodeString);
                SessionObserveFail(CoapClient.FailReason.Rejected, uri);
                return;
            }

            sessionInfo = _protobufConvert.FromProtobuf<SessionInfo>(response.Payload);

            // Cast by numeric value from the protobuf status, so the two status enums must keep
            // matching numbers.
            var status = (SipStatusCode)sessionInfo.Status;
            if (status != SipStatusCode.Ok && status != SipStatusCode.SessionInProgress && status != SipStatusCode.Ringing)
            {
                // unknown error, wait for future response codes
                return;
            }

            // For example Ringing then Ok on the same session raises two Invites, while a second
            // Ok raises none; a new session uri always passes.
            if (_lastSessionNotification == uri && _lastStatus == status)
            {
                return;
            }

            // Stored before the self-invite check below, so repeated Ringing notifications of a
            // call made here are also filtered out.
            _lastStatus = status;
            _lastSessionNotification = uri;
            try
            {
                _logger.Debug("Raising Invite");
                // Reach Unicast maps to Individual; any other reach, including a missing To or
                // From, maps to Group. NeedsAccepting is true only for Ringing.
                var invite = new CallMessages.Invite
                {
                    DestinationAddress = new CallMessages.Address(sessionInfo.To?.Label, sessionInfo.To?.Uris, sessionInfo.To?.Reach == Reach.Unicast ? IdentType.Individual : IdentType.Group),
                    SourceAddress = new CallMessages.Address(sessionInfo.From?.Label, sessionInfo.From?.Uris, sessionInfo.From?.Reach == Reach.Unicast ? IdentType.Individual : IdentType.Group),
                    OriginatedLocally = sessionInfo.OriginatedLocally,
                    NeedsAccepting = status == SipStatusCode.Ringing
                };
                // A call this side originated that is still ringing is not offered to the user as
                // an incoming invite.
                if (invite.OriginatedLocally && invite.NeedsAccepting)
                {
                    // do not invite self
                    return;
                }

                Invite?.Invoke(this, new EventArgs<CallMessages.Invite>(invite));
            }
            catch (Exception ex)
            {
                _logger.Error($"EXCEPTION OCCURED: {ex}");
            }
        }

        /// <summary>
        /// Publishes talk intent changes from the talk resource; _lastIntentStatus suppresses
        /// duplicate notifications, so the TalkIntentStatus setter, which raises on every
        /// assignment, fires only on a change.
        /// </summary>
        private void TalkResponse(Response response)
        {
            if (response.StatusCode != StatusCode.Content)
            {
                _logger.Debug("TalkResponse error " + response.CodeString);
                TalkObserveFail(CoapClient.FailReason.Rejected);
                return;
            }
            var talkStatus = _protobufConvert.FromProtobuf<TalkStatus>(response.Payload);
            if (_lastIntentStatus == talkStatus.Status)
            {
                return;
            }
            _logger.Debug("TalkStatus: " + talkStatus.Status.ToString());
            _lastIntentStatus = talkStatus.Status;
            // Cast by numeric value, so TalkIntentStatus must keep the same numbers as the
            // protobuf status.
            TalkIntentStatus = (TalkIntentStatus)talkStatus.Status;
        }

        /// <summary>
        /// The heartbeat: only a Changed response counts, so a timeout, an error code or not being
        /// connected all read as a failed heartbeat.
        /// </summary>
        private async Task<bool> KickRegistration()
        {
            var resp = await PostToRegistration();
            return resp != null && resp.StatusCode == StatusCode.Changed;
        }

        /// <summary>
        /// Clears per-connection state. The observers are cancelled but their fields are kept;
        /// RedoObserve treats a cancelled relation like a missing one, so CheckObservers rebuilds
        /// them.
        /// </summary>
        private void ResetContext()
        {
            _currentZoneId = null;
            _currentGroupIndex = 0;
            _currentZoneLabel = null;

            _lastSessionNotification = null;
            _lastStatus = null;
            _isInEmergency = null;

            _sessionsActiveObserver?.ReactiveCancel();
            _sessionObserver?.ReactiveCancel();
            _talkObserver?.ReactiveCancel();
            _talkerObserver?.ReactiveCancel();
            _emergencyObserver?.ReactiveCancel();
            _commsObserver?.ReactiveCancel();
            _commsSelectorObserver?.ReactiveCancel();

            // With both uris cleared, session, talker and comms-selector observers are not rebuilt
            // until the active-sessions and comms notifications name them again.
            _commsSelectorUri = "";
            _sessionUri = "";
        }

        /// <summary>
        /// An observation must be built again when it was never made, was nulled by a fail handler,
        /// or reports itself cancelled.
        /// </summary>
        private bool RedoObserve(CoapObserveRelation observer) => observer == null || observer.Canceled;

        private bool IsConnected()
        {
            return _connected;
        }

        /// <summary>
        /// Only requests a restart; the worker and Connect do the actual teardown and reconnect.
        /// </summary>
        private void OnSocketError(SocketException exception)
        {
            _logger.Warning("Socket exception occured, restarting Coap Client " + exception.Message);
            _restartRequested = true;
        }

        /// <summary>
        /// Runs after each successful heartbeat and rebuilds only the observations RedoObserve
        /// reports as lost, so a healthy link costs nothing extra here.
        /// </summary>
        private async Task CheckObservers()
        {
            if (!IsConnected())
            {
                return;
            }

            if (RedoObserve(_talkObserver))
            {
                // The talk resource under the hx client registration is tried first; _talkBaseUri
                // is also where HandleTalkMessage sends talk intents, so push-to-talk follows
                // whichever resource is in use.
                _talkBaseUri = GetHxClientUriString(_talkUri);

                _talkClient = BuildClient(new Uri(_talkBaseUri));

                _talkObserver = await _talkClient.AsyncObserve(
                    async (response) =>
                    {
                        try
                        {
                            // A NotFound from the hx talk resource switches the same client to the
                            // radio-control voice talk resource and observes it again; later
                            // NotFound there goes to TalkResponse, which fails the observer, so
                            // the next check starts with the hx resource again.
                            if (response.StatusCode == StatusCode.NotFound)
                            {
                                _talkObserver?.ReactiveCancel();
                                _talkBaseUri = GetRadioUriString(_voiceUri + _talkUri);
                                _talkClient.Uri = new Uri(_talkBaseUri);

                                // Re-register observe on the new uri, because the base uri might have changed
                                _talkObserver = await _talkClient.AsyncObserve(TalkResponse, TalkObserveFail);
                            }
                            else
                            {
                                TalkResponse(response);
                            }
                        }
                        catch (SocketException exception)
                        {
                            OnSocketError(exception);
                        }
                        catch (OperationCanceledException)
                        {
                            _logger.Warning("OperationCancelledException occured while refreshing observer");
                        }
                    },
                    TalkObserveFail);
            }

            if (RedoObserve(_sessionsActiveObserver))
            {
                _sessionsActiveClient = BuildClient(new Uri(GetRadioUriString(_sessionsActiveUri)));
                _sessionsActiveObserver = await _sessionsActiveClient.AsyncObserve(
                    async response =>
                    {
                        await SessionActiveResponse(response);
                    },
                    SessionsActiveObserveFail);
            }

            if (RedoObserve(_emergencyObserver))
            {
                _emergencyClient = BuildClient(new Uri(GetRadioUriString(_emergencyUri)));

                _emergencyObserver = await _emergencyClient.AsyncObserve(
                    EmergencyResponse,
                    EmergencyObserveFail);
            }

            if (RedoObserve(_commsObserver))
            {
                _commsClient = BuildClient(new Uri(GetRadioUriString(_commsUri)));
                _commsObserver = await _commsClient.AsyncObserve(
                    async response =>
                    {
                        await CommsResponse(response);
                    },
                    CommsObserveFail);
            }
            if (!string.IsNullOrEmpty(_commsSelectorUri) && RedoObserve(_commsSelectorObserver))
            {
                // if there is an active comms selector (the uri is populated), but the observer has closed, re-observe it 
                await ObserveCommsSelector(_commsSelectorUri);
            }

            // Session and talker observers exist only while a session is active; after a failure
            // they are rebuilt here for the session already known.
            if (!string.IsNullOrEmpty(_sessionUri))
            {
                if (RedoObserve(_sessionObserver))
                {
                    await ObserveSession(_sessionUri);
                }

                if (RedoObserve(_talkerObserver))
                {
                    await ObserveTalker(_sessionUri);
                }
            }
        }

        /// <summary>
        /// Requests are cancelled before the context is reset, so no in-flight response acts on
        /// state being cleared, and Disconnected is raised last.
        /// </summary>
        private void HandleDisconnect()
        {
            CancelAllRequests();
            ResetContext();

            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Every observe client is bound to the shared endpoint, so clients must be rebuilt after
        /// the endpoint is recreated.
        /// </summary>
        private CoapClient BuildClient(Uri uri)
        {
            if (_endpoint == null)
            {
                throw new EndpointStoppedException("Cannot build a CoapClient without and endpoint");
            }

            var client = new CoapClient()
            {
                EndPoint = _endpoint,
                Uri = uri
            };
            client.RemoveOptions(OptionType.UriPort);

            return client;
        }

        /// <summary>
        /// Runs one connection on the current endpoint: registers while not connected, otherwise
        /// sends a heartbeat, rebuilds observers after it and sleeps. It returns when _running goes
        /// false or a restart is requested, and Connect decides whether to run it again.
        /// </summary>
        private async Task ConnectionWorker()
        {
            while (_running && !_restartRequested)
            {
                if (!IsConnected())
                {
                    // Registration needs no connection flag, since SendRequest is called with
                    // requiresConnection false for each of its steps.
                    var connected = await Register();
                    // Checked after every await because Stop, a socket error or a network change
                    // can arrive while the request is pending.
                    if (!_running || _restartRequested)
                    {
                        break;
                    }
                    _connected = connected;
                    // Called after every registration attempt, successful or not, so a new
                    // connection starts with no stale observers, uris or dedupe state.
                    ResetContext();
                    if (connected)
                    {
                        Connected?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        // Retries registration after at most 5000 ms, or sooner if ResetConnection
                        // sets the handle.
                        await Task.Run(() => _connectWaitHandle.WaitOne(5000));
                        continue;
                    }
                }
                var heartBeatPassed = await KickRegistration();
                if (!_running || _restartRequested)
                {
                    break;
                }
                // After a dropped heartbeat the loop goes straight back to Register without
                // waiting, since _connected is now false.
                if (!heartBeatPassed)
                {
                    if (_connected)
                    {
                        _connected = false;
                        _logger.Debug("Heartbeat dropped connection");
                        HandleDisconnect();
                    }
                }
                else
                {
                    await CheckObservers();


                    if (_hxClient == null)
                    {
                        throw new InvalidOperationException("Connect must be called before attempting a heartbeat");
                    }
                    // With the 10-second timeout this waits floor(10 * 1000 / 3.0) = 3333 ms
                    // unless the handle is set first.
                    await Task.Run(() => _connectWaitHandle.WaitOne((int)Math.Floor(_hxClient.InactivityTimeout * 1000 / 3.0)));
                }
            }

            // A restart drops the registration, so the next pass registers again on the new
            // endpoint and the observers are rebuilt there.
            if (_connected)
            {
                _connected = false;
                HandleDisconnect();
            }
        }

        /// <summary>
        /// Raises EmergencySupportChanged only when the value really changes.
        /// </summary>
        public bool EmergencySupported
        {
            get
            {
                return _emergencySupported;
            }
            private set
            {
                if (_emergencySupported != value)
                {
                    _emergencySupported = value;
                    EmergencySupportChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The uri is captured and handed to CommsSelectorResponse as the zone id, which is how a
        /// zone change is detected there.
        /// </summary>
        private async Task ObserveCommsSelector(string uri)
        {
            _commsSelectorObserver?.ReactiveCancel();
            _commsSelectorClient = BuildClient(new Uri(GetRadioUriString(uri)));

            _commsSelectorObserver = await _commsSelectorClient.AsyncObserve(
                resp =>
                {
                    CommsSelectorResponse(resp, uri);
                },
                CommsSelectorObserveFail);
        }

        /// <summary>
        /// Handles comms notifications: the location path names the current comms selector, and
        /// only a change of it replaces the selector observer.
        /// </summary>
        private async Task CommsResponse(Response response)
        {
            try
            {
                if (response.StatusCode != StatusCode.Content)
                {
                    _logger.Debug("CommsResponse error " + response.CodeString);
                    CommsObserveFail(CoapClient.FailReason.Rejected);
                    return;
                }
                var uri = GetUriFragmentFromLocationPath(response.LocationPath);
                if (_commsSelectorUri == uri)
                {
                    return;
                }
                // Stored before observing, so CheckObservers can re-observe this selector if the
                // observation fails later.
                _commsSelectorUri = uri;
                await ObserveCommsSelector(_commsSelectorUri);
            }
            catch (SocketException exception)
            {
                OnSocketError(exception);
            }
            catch (OperationCanceledException)
            {
                _logger.Warning("OperationCancelledException occured while observing coms selector");
            }
        }

        /// <summary>
        /// Updates the selector info on every notification and raises zone and group events. A new
        /// zone id raises CurrentZoneChanged and CurrentGroupChanged; within the same zone only a
        /// changed selector index raises CurrentGroupChanged.
        /// </summary>
        private void CommsSelectorResponse(Response response, string zoneId)
        {
            if (response.StatusCode != StatusCode.Content)
            {
                _logger.Debug("CommsSelectorResponse error " + response.CodeString);
                CommsSelectorObserveFail(CoapClient.FailReason.Rejected);
                return;
            }
            var comms = _protobufConvert.FromProtobuf<CommsSelectorInfo>(response.Payload);
            _commsSelectorInfo = comms;

            if (zoneId != _currentZoneId)
            {
                _logger.Debug($"CommsSelectorResponse {zoneId}: {comms.SelectorIndex}");

                // Setting _currentGroupIndex here means the index check below sees no change for a
                // new zone, so group-changed fires only once; e.g. a new zone at index 4 raises
                // one zone and one group event.
                _currentZoneId = zoneId;

                _currentZoneLabel = comms.Label;

                _currentGroupIndex = (int)comms.SelectorIndex;

                CurrentZoneChanged?.Invoke(this, EventArgs.Empty);
                CurrentGroupChanged?.Invoke(this, EventArgs.Empty);
            }

            // only send the group changed event if group has changed
            if (comms.SelectorIndex != _currentGroupIndex)
            {
                _logger.Debug($"CommsSelectorResponse {zoneId}: {comms.SelectorIndex}");
                _currentGroupIndex = (int)comms.SelectorIndex;
                CurrentGroupChanged?.Invoke(this, new EventArgs<int>(_currentGroupIndex));
            }
        }

        /// <summary>
        /// Updates EmergencySupported on every notification, and raises start or end events only
        /// while emergency is supported and the emergency state differs from the stored one.
        /// </summary>
        private void EmergencyResponse(Response response)
        {
            if (response.StatusCode != StatusCode.Content)
            {
                _logger.Debug("EmergencyResponse error " + response.CodeString);
                EmergencyObserveFail(CoapClient.FailReason.Rejected);
                return;
            }
            var emergencyStatus = _protobufConvert.FromProtobuf<EmergencyStatus>(response.Payload);
            EmergencySupported = emergencyStatus.IsPresetEmergencySupported;

            if (!EmergencySupported)
            {
                return;
            }

            if (response.StatusCode != StatusCode.Content)
            {
                EmergencySupported = false;
                return;
            }

            // Compares a bool with the nullable field; after ResetContext the field is null, so
            // the first notification raises EmergencyCallEnded even when no emergency was ever
            // active.
            if (emergencyStatus.IsInEmergency == _isInEmergency)
            {
                return;
            }
            _isInEmergency = emergencyStatus.IsInEmergency;

            if (emergencyStatus.IsInEmergency)
            {
                EmergencyCallStarted?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                EmergencyCallEnded?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The heartbeat request; it needs a connection, so it returns null at once while
        /// disconnected, and it allows 8000 ms instead of _timeoutMs.
        /// </summary>
        private Task<Response> PostToRegistration() => SendRequest(
            Method.POST,
            GetHxClientUriString(""),
            timeoutMs: 8000,
            requiresConnection: true);

        /// <summary>
        /// Asks the radio to start an emergency; Created or Changed count as success, and a missing
        /// response gives a null code that falls through to false. Socket and cancellation
        /// exceptions are not caught here.
        /// </summary>
        public async Task<bool> ActivateEmergency()
        {
            switch ((await SendRequest(
                Method.PUT,
                GetRadioUriString("/emergency/v0/intent"),
                timeoutMs: _timeoutMs,
                requiresConnection: true))?.StatusCode)
            {
                case StatusCode.Created:
                    return true;
                case StatusCode.Changed:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs until Stop: each pass clears the restart flag, rebuilds the hx client description,
        /// recreates the endpoint and runs ConnectionWorker. A worker that exits because of a
        /// restart request loops at once; socket and cancellation errors wait 1000 ms before the
        /// next pass.
        /// </summary>
        private async Task Connect()
        {
            _running = true;
            _stopped.Reset();
            while (_running)
            {
                _restartRequested = false;
                try
                {
                    _unifyVehicleAddress = _destAddress;

                    // This object is the registration payload, naming the device, the inactivity
                    // timeout and the local RTP port.
                    _hxClient = new HxClient()
                    {
                        Name = _deviceName,
                        InactivityTimeout = _inactivityTimeoutSeconds,
                        ListenRtp = (uint)_localPort
                    };
                    _hxBaseUri = $"coap://{_destAddress}:{_destPort}";

                    // The endpoint is recreated on every pass, so a restart after a socket error
                    // or network change gets a new socket.
                    StopEndpoint();
                    StartEndpoint();
                    await ConnectionWorker();
                }
                catch (EndpointStoppedException ex)
                {
                    _logger.Warning($"EndpointStoppedException occurred, retrying 1000 ms {ex}");
                    ResetConnection();
                }
                catch (SocketException ex)
                {
                    _logger.Warning($"Socket Exception occurred, retrying 1000 ms {ex}");
                    ResetConnection();
                    if (!_running)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                }
                catch (OperationCanceledException ex)
                {
                    _logger.Warning($"OperationCancelledException occurred, retrying 1000 ms {ex}");
                    ResetConnection();
                    if (!_running)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                }
            }
            _stopped.Set();
            _logger.Debug("Connect Stopped");
        }

        /// <summary>
        /// Stores the connection settings for every later pass and awaits the whole connection
        /// loop, so the returned task completes only after Stop.
        /// </summary>
        public async Task Connect(string dstAddress, int dstPort, int localPort, string deviceName)
        {
            _destAddress = dstAddress;
            _destPort = dstPort;
            _localPort = localPort;
            _deviceName = deviceName;
            await Connect();
        }

        public void DeactivateEmergency() => throw new NotImplementedException();

        /// <summary>
        /// Clears _running, wakes and disconnects the worker, disposes the endpoint, then waits
        /// until Connect's loop has set _stopped.
        /// </summary>
        public async Task Stop()
        {
            _running = false;
            ResetConnection();
            StopEndpoint();
            await Task.Run(() => _stopped.WaitOne());
        }

        /// <summary>
        /// Only Bye and Talk messages are handled; any other message type throws
        /// NotSupportedException.
        /// </summary>
        public async Task<bool> Send(CallMessages.Message message)
        {
            return await (message switch
            {
                Bye bye => HandleByeMessage(bye),
                Talk talk => HandleTalkMessage(talk),
                _ => throw new NotSupportedException(),
            });
        }

        /// <summary>
        /// Leaves the current session by deleting its membership; only a Deleted response counts as
        /// success, and a missing response gives false.
        /// </summary>
        private async Task<bool> HandleByeMessage(Bye bye)
        {
            var uri = GetUriStringForCurrentSession(_membershipUri);
            try
            {
                var resp = await SendRequest(
                    Method.DELETE,
                    uri,
                    timeoutMs: _timeoutMs,
                    requiresConnection: true,
                    caller: "Bye");
                return resp is { StatusCode: StatusCode.Deleted };
            }
            catch (SocketException exception)
            {
                OnSocketError(exception);
                return false;
            }
            catch (OperationCanceledException)
            {
                _logger.Warning($"OperationCancelledException occured while sending message {bye.GetType()}");
                return false;
            }
        }

        /// <summary>
        /// Start puts a talk intent carrying the SSRC and succeeds on Created or Changed; End
        /// deletes it with the same payload and succeeds only on Deleted. The target is whichever
        /// talk resource CheckObservers last chose.
        /// </summary>
        private async Task<bool> HandleTalkMessage(Talk talk)
        {
            try
            {
                switch (talk.TalkType)
                {
                    case TalkType.Start:
                        {
                            var talkInfo = new TalkInfo() { SsrcIdentifier = talk.SsrcIdentifier };
                            var resp = await SendRequest(
                                Method.PUT,
                                _talkBaseUri + _talkIntentUri,
                                timeoutMs: _timeoutMs,
                                setOptions: request => { request.Payload = _protobufConvert.ToProtobuf(talkInfo); },
                                requiresConnection: true,
                                caller: "TalkStart");
                            return resp != null && (resp.StatusCode == StatusCode.Created || resp.StatusCode == StatusCode.Changed);
                        }
                    case TalkType.End:
                        {
                            var talkInfo = new TalkInfo() { SsrcIdentifier = talk.SsrcIdentifier };
                            var resp = await SendRequest(
                                Method.DELETE,
                                _talkBaseUri + _talkIntentUri,
                                timeoutMs: _timeoutMs,
                                setOptions: request => { request.Payload = _protobufConvert.ToProtobuf(talkInfo); },
                                requiresConnection: true,
                                caller: "TalkEnd");
                            return resp != null && resp.StatusCode == StatusCode.Deleted;
                        }
                    default:
                        throw new NotSupportedException();
                }
            }
            catch (SocketException exception)
            {
                OnSocketError(exception);
                return false;
            }
            catch (OperationCanceledException)
            {
                _logger.Warning($"OperationCancelledException occured while sending message {talk.GetType()}");
                return false;
            }
        }

        /// <summary>
        /// Registers this client, then fetches the radio name, the RTP port and the radio-control
        /// uri in that order; each step runs only if the previous one succeeded, and any failure
        /// returns false so the worker retries registration.
        /// </summary>
        public async Task<bool> Register()
        {
            var response = await SendRequest(
                Method.POST,
                GetHxUriString(_hxUri),
                timeoutMs: _timeoutMs,
                setOptions: request => { request.Payload = _protobufConvert.ToProtobuf(_hxClient); },
                requiresConnection: false);
            if (response == null)
            {
                return false;
            }

            // ServiceUnavailable is reported through RadioBusy and not as a plain failure.
            if (response.StatusCode == StatusCode.ServiceUnavailable)
            {
                _logger.Error($"Register ServiceUnavailable");
                RadioBusy?.Invoke(this, EventArgs.Empty);
                return false;
            }

            if (response.StatusCode != StatusCode.Created && response.StatusCode != StatusCode.Changed)
            {
                _logger.Warning("Register unexpected response code " + response.CodeString);
                return false;
            }

            // Every later hx client uri, including the heartbeat, is built from this fragment.
            _clientRegistrationUri = GetUriFragmentFromLocationPath(response.LocationPath);
            _logger.Debug("Register successful LocationPath = " + response.LocationPath);

            // request any other data we need and no longer available on cord products.

            // Get the radio/product name
            var ok = await GetRadioName();

            // Get the rtp port
            if (ok)
            {
                ok = await GetRadioRtpPort();
            }

            // Get the radio cotrol base uri & port after registration, because the port number could differ from one registration to the next.
            if (ok)
            {
                ok = await GetRadioControlUri();
            }

            return ok;
        }

        /// <summary>
        /// Builds _radioControlBaseUri from the vehicle address and the CoAP port the radio
        /// reports; all radio-control resources depend on it.
        /// </summary>
        private async Task<bool> GetRadioControlUri()
        {
            var resp = await SendRequest(
                Method.GET,
                GetHxClientUriString(_radioControlUri),
                timeoutMs: _timeoutMs,
                setOptions: null,
                requiresConnection: false);

            if (resp == null)
            {
                return false;
            }
            if (resp.StatusCode != StatusCode.Content)
            {
                _logger.Debug("GetRadioControlUri request failed with response " + resp?.CodeString + ".");
                return false;
            }

            var radioControlInfo =
                _protobufConvert.FromProtobuf<HxRadioControlInfo>(resp.Payload);
            _radioControlBaseUri = $"coap://{_unifyVehicleAddress}:{radioControlInfo.CoapPort}";

            return true;
        }

        /// <summary>
        /// Reads the hx resource and stores the radio's name, which is exposed as CurrentRadioId.
        /// </summary>
        public async Task<bool> GetRadioName()
        {
            var resp = await SendRequest(
                Method.GET,
                GetHxUriString(_hxUri),
                timeoutMs: _timeoutMs,
                setOptions: null,
                requiresConnection: false);

            if (resp == null)
            {
                return false;
            }
            if (resp.StatusCode != StatusCode.Content)
            {
                _logger.Warning("GetRadioName request failed with response " + resp?.CodeString + ".");
                return false;
            }

            var hxInfo =
                _protobufConvert.FromProtobuf<HxInfo>(resp.Payload);
            _radioName = hxInfo.Name;

            return true;
        }
        /// <summary>
        /// Reads the registration resource and raises RtpPort with the radio's send RTP port.
        /// </summary>
        private async Task<bool> GetRadioRtpPort()
        {
            var resp = await SendRequest(
                Method.GET,
                GetHxClientUriString(""),
                timeoutMs: _timeoutMs,
                setOptions: null,
                requiresConnection: false);

            if (resp == null)
            {
                return false;
            }

            if (resp.StatusCode != StatusCode.Content)
            {
                _logger.Warning("GetRadioRtpPort request failed with response " + resp?.CodeString + ".");
                return false;
            }

            var registrationInfo =
                _protobufConvert.FromProtobuf<RegistrationInfo>(resp.Payload);

            RtpPort?.Invoke(this, new EventArgs<int>((int)registrationInfo.SendRtp));
            return true;
        }


        /// <summary>
        /// Sends the request directly instead of through SendRequest, so there is no connection
        /// check or timeout here, and the request stays in _activeRequests until CancelAllRequests
        /// clears it.
        /// </summary>
        public Task AnswerCall() => DoSocketAction(() =>
        {
            var req = BuildRequest(Method.PUT, GetUriStringForCurrentSession(_membershipUri));
            _logger.Debug($"SendRequest [AnswerCall] [Thread='{Thread.CurrentThread.ManagedThreadId}'] method='{req.Method}' path='{req.UriPath}'");
            return req.Send();
        });

        /// <summary>
        /// Turns socket errors into a restart request and logs cancellations, so callers of
        /// AnswerCall and RejectCall see neither exception.
        /// </summary>
        private async Task DoSocketAction(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (SocketException exception)
            {
                OnSocketError(exception);
            }
            catch (OperationCanceledException)
            {
                _logger.Warning("OperationCancelledException occured while performing CoAP action");
            }

        }

        /// <summary>
        /// Same path as AnswerCall, with DELETE instead of PUT on the session membership.
        /// </summary>
        public Task RejectCall() => DoSocketAction(() =>
        {
            var req = BuildRequest(Method.DELETE, GetUriStringForCurrentSession(_membershipUri));
            _logger.Debug($"SendRequest [RejectCall] [Thread='{Thread.CurrentThread.ManagedThreadId}'] method='{req.Method}' path='{req.UriPath}'");
            return req.Send();
        });

        public string CurrentRadioId => _radioName;
        public string CurrentZoneId => _commsSelectorUri;
        public int CurrentGroupIndex => _currentGroupIndex;

        /// <summary>
        /// Reads both fields once so the pair is taken together; with no zone the info is returned
        /// as null even if a stale value is stored.
        /// </summary>
        public (ICommsSelectorInfo CurrentCommsSelectorInfo, string CurrentZoneId) GetCurrentCommsSelectorInfo()
        {

            var commsSelectorInfo = _commsSelectorInfo;
            var zoneId = CurrentZoneId;
            return string.IsNullOrEmpty(zoneId) ? 
                (null, zoneId) 
                : (commsSelectorInfo, zoneId);
        }

        /// <summary>
        /// Fetches selector entries one index at a time from currentCommsIndex until the time
        /// budget runs out or SelectorCount is reached, keeping only non-unicast entries. It
        /// returns the group built so far with the next index to fetch, or a null group with the
        /// failing index on any error.
        /// </summary>
        public async Task<(Endpoints Group, int Index)> GetEndpointsBatched(string currentCommsSelector, int currentCommsIndex,
            int batchTimeMilliseconds, ICommsSelectorInfo currentCommsSelectorInfo)
        {
            try
            {
                var endpoints = new List<Endpoint>();
                var batchStopwatch = new Stopwatch();
                batchStopwatch.Start();
                int index;
                // The time check runs before each fetch, so a batch can overrun by one fetch; e.g.
                // with 10 entries, start 0 and 200 ms, if 4 fetches take 200 ms it returns members
                // 0 to 3 and index 4.
                for (index = currentCommsIndex;
                    batchStopwatch.ElapsedMilliseconds < batchTimeMilliseconds && index < currentCommsSelectorInfo.SelectorCount;
                    index++)
                {
                    // Retries a missing response while connected; a null result therefore means
                    // the connection was lost.
                    var response = await RetryWhileConnected(
                        () => GetCommsEndpoint(currentCommsSelector, index));
                    if (response == null)
                        return (null, index);

                    switch (response.Code)
                    {
                        case (int)StatusCode.NotFound:
                        case (int)StatusCode.BadRequest:
                            return (null, index);
                        case (int)StatusCode.Content:
                            var commsInfo = response.Payload;
                            if (commsInfo?.Endpoint == null)
                            {
                                _logger.Debug("Unexpected response with null endpoint or payload.");
                                return (null, index);
                            }

                            // Add only multicast endpoints to group
                            if (commsInfo.Endpoint.Reach != Reach.Unicast)
                            {
                                // The selector index is kept with each member so callers can match
                                // it against CurrentGroupIndex.
                                endpoints.Add(new Endpoint(
                                    commsInfo.Endpoint.Uris, commsInfo.Endpoint.Label, index));
                            }

                            continue;
                        default:
                            _logger.Debug(
                                $"Unexpected response {response.Code} retrieving comms-selector at index {index}.");
                            return (null, index);
                    }
                }
                currentCommsIndex = index;

                var retval = new Endpoints(currentCommsSelector,
                    currentCommsSelectorInfo.Label ?? "",
                    CurrentRadioId,
                    endpoints,
                    (int) currentCommsSelectorInfo.SelectorCount);


                // Raised when this batch contains the current group, so listeners can refresh its
                // details.
                if (retval.Members.Where(endpoint => endpoint.Index == _currentGroupIndex).Any())
                {
                    CurrentGroupChanged?.Invoke(this, EventArgs.Empty);
                }

                return (retval, currentCommsIndex);
            }
            catch (SocketException exception)
            {
                OnSocketError(exception);
                return (null, currentCommsIndex);
            }
            catch (OperationCanceledException)
            {
                _logger.Warning("OperationCancelledExeption occure while retrieving endpoints");
                return (null, currentCommsIndex);
            }

        }

        /// <summary>
        /// Reads one selector entry through the query parameter index.
        /// </summary>
        private Task<Response<CommsInfo>> GetCommsEndpoint(string commsSelectorUri, int index) =>
            Get<CommsInfo>(GetRadioUriString($"{commsSelectorUri}?index={index}"));

        /// <summary>
        /// Wraps SendRequest: null when no response arrived, otherwise the code and, only for
        /// Content, the deserialised payload. The caller name is forwarded for logging.
        /// </summary>
        private async Task<Response<T>> Get<T>(string uri, [CallerMemberName] string caller = null)
            where T : class
        {
            var resp = await SendRequest(
                Method.GET,
                uri,
                timeoutMs: _timeoutMs,
                setOptions: null,
                requiresConnection: true,
                caller);
            if (resp == null)
            {
                return null;
            }

            var retval = new Response<T>
            {
                Code = resp.Code
            };

            if (resp.StatusCode == StatusCode.Content)
            {
                retval.Payload = _protobufConvert.FromProtobuf<T>(resp.Payload);
            }
            return retval;
        }

        /// <summary>
        /// Calls func until it gives a non-null result or the link is down. Waits are 100, 200, 400
        /// ms and so on, doubling while below 20000, so after 12800 ms every wait is 25600 ms;
        /// while connected it never stops on its own.
        /// </summary>
        private async Task<T> RetryWhileConnected<T>(Func<Task<T>> func)
        {
            var waitTime = 100;

            T resp = default; 
            while (true)
            {
                resp = await func();
                if (resp != null)
                {
                    return resp;
                }
                if (!IsConnected())
                {
                    _logger.Debug("Aborting retry due to disconnection.");
                    break;
                }

                await Task.Run(() => _sleepWaitHandle.WaitOne(waitTime));
                if (waitTime < 20000)
                {
                    waitTime *= 2;
                }
            }

            return resp;
        }

        /// <summary>
        /// The setter raises TalkIntentStatusChanged on every assignment, even of the same value.
        /// </summary>
        public TalkIntentStatus TalkIntentStatus
        {
            get => _talkIntentStatus;
            private set
            {
                _talkIntentStatus = value;
                TalkIntentStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Changes the selected group within the current zone; a zone id that no longer matches
        /// fails at once. NotFound means the selector is gone, BadRequest means the index is out of
        /// range, and only Changed counts as success.
        /// </summary>
        public async Task<bool> SelectGroup(string zoneId, int index)
        {
            try
            {
                if (CurrentZoneId != zoneId)
                {
                    _logger.Debug($"Request to change group failed due to zone mismatch, expected '{_commsSelectorUri}' but was '{zoneId}'");
                    return false;
                }
                var uri = GetRadioUriString($"{_commsSelectorUri}?index={index}");
                var response = await SendRequest(
                    Method.PUT,
                    uri,
                    timeoutMs: _timeoutMs,
                    setOptions: null,
                    requiresConnection: true);
                if (response == null)
                {
                    return false;
                }

                if (response.StatusCode == StatusCode.NotFound)
                {
                    _logger.Warning($"Request to change group failed with response {response.CodeString}, indicating the associated selector no longer exists");
                    return false;
                }

                if (response.StatusCode == StatusCode.BadRequest)
                {
                    _logger.Warning($"Request to change group failed with response {response.CodeString}, indicating index: {index} is out of bounds.");
                    return false;
                }

                if (response.StatusCode == StatusCode.Changed)
                {
                    return true;
                }

                _logger.Warning("Request to change group failed with unexpected response " + response.CodeString);
                return false;
            }
            catch (SocketException exception)
            {
                OnSocketError(exception);
                return false;
            }
            catch (OperationCanceledException)
            {
                _logger.Warning($"OperationCancelledException occured while trying to select group");
                return false;
            }
        }

        /// <summary>
        /// Adds the request to _activeRequests, so whoever sends it must remove it or leave it for
        /// CancelAllRequests.
        /// </summary>
        private Request BuildRequest(Method method, string uri)
        {
            var request = new Request(method)
            {
                EndPoint = _endpoint,
                URI = new Uri(uri)
            };
            lock (_activeRequestsLock)
            {
                _activeRequests.Add(request);
            }
            request.RemoveOptions(OptionType.UriPort);

            return request;
        }

        /// <summary>
        /// Cancels over a snapshot under the lock, and logs each failing cancel so the rest are
        /// still cancelled before the list is cleared.
        /// </summary>
        private void CancelAllRequests()
        {
            lock (_activeRequestsLock)
            {
                foreach (var elem in _activeRequests.ToArray())
                {
                    try
                    {
                        _logger.Warning($"Canceling request ID={elem.ID}");
                        elem.Cancel();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("CancelAllRequests failed with error: " + ex.ToString());
                    }
                }
                _activeRequests.Clear();
            }
        }

        /// <summary>
        /// Sends one request and returns its response or null. Null comes at once when a connection
        /// is required but absent, or after a timeout; error codes come back as responses.
        /// setOptions runs after the request is built and registered, and the finally removes it
        /// from _activeRequests whatever happens.
        /// </summary>
        private async Task<Response> SendRequest(
            Method method,
            string uri,
            int timeoutMs,
            Action<Request> setOptions = null,
            bool requiresConnection = true,
            [CallerMemberName] string caller = null)
        {
            if (requiresConnection && !IsConnected())
            {
                return null;
            }

            if (uri == null)
            {
                // Checked before BuildRequest, so a null uri never adds a request to
                // _activeRequests.
                throw new ArgumentNullException(nameof(uri));
            }

            var req = BuildRequest(method, uri);
            _logger.Debug(
                $"SendRequest [{caller}] [Thread='{Thread.CurrentThread.ManagedThreadId}'] method='{req.Method}' path='{req.UriPath}'");
            setOptions?.Invoke(req);
            var stopWatch = new Stopwatch();
            Response resp;
            try
            {
                stopWatch.Start();
                var sending = req.SendAsync();
                // A request with no outcome after timeoutMs is cancelled, which completes it with no
                // response.
                if (await Task.WhenAny(sending, Task.Delay(timeoutMs)) != sending)
                {
                    req.Cancel();
                }
                resp = await sending;
                if (resp != null)
                {
                    stopWatch.Stop();
                    _logger.Debug($"SendRequest [{caller}] [Thread='{Thread.CurrentThread.ManagedThreadId}'][Code='{resp.CodeString}'][Elapsed='{stopWatch.Elapsed}'] method='{req.Method}' path='{req.UriPath}'");
                }

                // A missing response is null; an error response is returned as it is, so callers
                // can tell codes such as NotFound or ServiceUnavailable apart.
                return resp;
            }
            finally
            {
                lock (_activeRequestsLock)
                {
                    _activeRequests.Remove(req);
                }
            }
        }

        /// <summary>
        /// Thrown when a client or observer is built with no endpoint; Connect catches it and
        /// resets the connection without the 1000 ms delay.
        /// </summary>
        public class EndpointStoppedException : InvalidOperationException
        {
            public EndpointStoppedException(string message) : base(message)
            { }
        }
    }
}
