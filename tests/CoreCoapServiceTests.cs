/*
 * Runs CoapService against LoopbackCoapPeer, a radio on loopback whose answers come from the
 * Respond table. Every event the service raises is queued in order. Connect runs inside a
 * PumpSynchronizationContext whose Errors each test checks at the end. The tests connect, then
 * drive the service with notifications sent through the peer, and check both the events it raises
 * and the requests the peer records. The peer's receive loop runs on the thread pool and the
 * service works on its own, so checks poll through WaitUntil instead of awaiting a single call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CoAP;
using HeadExtension.Core;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Protobuf;
using HeadExtension.Core.Services;
using HeadExtension.Core.Services.CallMessages;
using Xunit;

namespace HeadExtension.Tests
{
    /// <summary>
    /// A radio on 127.0.0.1 built from the CoAP stand-in's message codec: answers each confirmable
    /// request with a piggybacked ACK from Handler, keeps observe registrations by path and sends
    /// notifications to them.
    /// </summary>
    public sealed class LoopbackCoapPeer : IDisposable
    {
        /// <summary>
        /// Bound to port 0 so the system picks a free port, which Port reads back.
        /// </summary>
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Keyed like Key(), path plus "?query". Each entry holds the address and token of the
        /// latest registration for that key, and Notify needs both.
        /// </summary>
        private readonly ConcurrentDictionary<string, (IPEndPoint Remote, byte[] Token)> _observers = new();
        /// <summary>
        /// Incremented before use, so the first notification gets id 5001.
        /// </summary>
        private int _messageId = 5000;
        /// <summary>
        /// The ACKs of registrations and the notifications share this counter and increment it
        /// before use, so every observe number is higher than the one before: the first
        /// registration ACK gets 3, a following notification 4.
        /// </summary>
        private int _sequence = 2;

        public LoopbackCoapPeer(Func<CoapMessage, (StatusCode Code, byte[] Payload, string Location)> handler)
        {
            Handler = handler;
            // Started without awaiting. The loop returns when a receive throws, which happens once
            // Dispose closes the socket.
            Task.Run(ReceiveLoop);
        }

        public Func<CoapMessage, (StatusCode Code, byte[] Payload, string Location)> Handler { get; set; }
        /// <summary>
        /// Holds every request received, including retransmissions that repeat a message id, which
        /// is why the tests count distinct ids.
        /// </summary>
        public ConcurrentQueue<CoapMessage> Requests { get; } = new();
        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint).Port;

        /// <summary>
        /// For example, path "comms/v0/selectors/1" and query "index=1" give
        /// "comms/v0/selectors/1?index=1".
        /// </summary>
        private static string Key(CoapMessage m) => m.UriQuery == "" ? m.UriPath : m.UriPath + "?" + m.UriQuery;

        private async Task ReceiveLoop()
        {
            while (true)
            {
                UdpReceiveResult received;
                try { received = await _udp.ReceiveAsync(); } catch (Exception) { return; }
                var request = CoapMessage.Decode(received.Buffer);
                // ACKs and RSTs from the service are dropped without being recorded or answered.
                if (!request.IsRequest) continue;
                Requests.Enqueue(request);
                // Observe 0 registers and replaces any earlier registration on the same key.
                // Observe 1 removes it.
                if (request.Observe == 0) _observers[Key(request)] = (received.RemoteEndPoint, request.Token);
                if (request.Observe == 1) _observers.TryRemove(Key(request), out _);

                // Every request gets a piggybacked ACK built from Handler's answer. A
                // registration's ACK also carries a fresh observe number, so the service counts it
                // as the first notification.
                var (code, payload, location) = Handler(request);
                var ack = CoapMessage.CreateAck(request, (int)code);
                ack.Payload = payload;
                if (location != null) ack.LocationPath = location;
                if (request.Observe == 0) ack.Observe = (uint)Interlocked.Increment(ref _sequence);
                Send(ack, received.RemoteEndPoint);
            }
        }

        private void Send(CoapMessage message, IPEndPoint remote)
        {
            var bytes = message.Encode();
            _udp.Send(bytes, bytes.Length, remote);
        }

        public void Notify(string path, byte[] payload, string location = null)
        {
            // Waits up to 5 s for the service to register on the path. If it does not, WaitUntil
            // fails the test.
            CoreCoapServiceTests.WaitUntil(() => _observers.ContainsKey(path));
            var (remote, token) = _observers[path];
            // Notifications are non-confirmable, so the service does not acknowledge them.
            var notification = new CoapMessage
            {
                Type = MessageType.NON,
                Code = (int)StatusCode.Content,
                MessageId = Interlocked.Increment(ref _messageId),
                Token = token,
                Payload = payload
            };
            if (location != null) notification.LocationPath = location;
            notification.Observe = (uint)Interlocked.Increment(ref _sequence);
            Send(notification, remote);
        }

        public CoapMessage WaitForRequest(Method method, string key)
        {
            CoreCoapServiceTests.WaitUntil(() => Requests.Any(r => r.Code == (int)method && Key(r) == key));
            // Last rather than First, so after a retransmission or a new registration the newest
            // matching request is returned.
            return Requests.Last(r => r.Code == (int)method && Key(r) == key);
        }

        public void Dispose() => _udp.Dispose();
    }

    public sealed class CoreCoapServiceTests : IDisposable
    {
        /// <summary>
        /// The location Respond returns for the registration POST, and the prefix of every
        /// per-client path.
        /// </summary>
        private const string Client = "hx/v0/clients/1";
        private readonly ProtobufConvert _protobuf = new(new FakePlatform());
        private readonly PumpSynchronizationContext _context = new();
        private readonly LoopbackCoapPeer _peer;
        private readonly FakeMessenger _messenger = new();
        private readonly CoapService _service;
        /// <summary>
        /// Each event as (name, data) in the order raised. ConcurrentQueue because the service
        /// raises events off the test thread.
        /// </summary>
        private readonly ConcurrentQueue<(string Name, object Data)> _events = new();
        /// <summary>
        /// Counts POSTs to the client path, whether or not RejectFirstHeartbeat is set.
        /// </summary>
        private int _heartbeatReplies;

        public CoreCoapServiceTests()
        {
            // The peer exists before any request can reach Respond, which reads _peer.Port for the
            // radio-control answer.
            _peer = new LoopbackCoapPeer(Respond);
            _service = new CoapService(Serilog.Core.Logger.None, _protobuf, _messenger);
            // All handlers are attached before any test calls Connect, so no event is missed.
            _service.Connected += (_, _) => _events.Enqueue(("Connected", null));
            _service.Disconnected += (_, _) => _events.Enqueue(("Disconnected", null));
            _service.RtpPort += (_, e) => _events.Enqueue(("RtpPort", e.Data));
            _service.Invite += (_, e) => _events.Enqueue(("Invite", e.Data));
            _service.Receiving += (_, e) => _events.Enqueue(("Receiving", e.Data.Id));
            _service.ReceivingFinished += (_, _) => _events.Enqueue(("ReceivingFinished", null));
            _service.TxAudioAvailableChanged += (_, e) => _events.Enqueue(("TxAudio", e));
            _service.CallEnded += (_, _) => _events.Enqueue(("CallEnded", null));
            _service.TalkIntentStatusChanged += (_, _) => _events.Enqueue(("TalkIntentStatus", _service.TalkIntentStatus));
            _service.CurrentZoneChanged += (_, _) => _events.Enqueue(("ZoneChanged", _service.CurrentZoneId));
            _service.CurrentGroupChanged += (_, _) => _events.Enqueue(("GroupChanged", _service.CurrentGroupIndex));
            _service.EmergencyCallStarted += (_, _) => _events.Enqueue(("EmergencyStarted", null));
        }

        public void Dispose()
        {
            // Stop is given 5 s before the context and then the peer socket are disposed.
            _service.Stop().Wait(5000);
            _context.Dispose();
            _peer.Dispose();
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 5)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(10);
            // The condition is checked once more after the deadline, so a condition that turns
            // true at the last moment still passes.
            Assert.True(condition(), "timed out");
        }

        private IEnumerable<object> Events(string name) => _events.Where(e => e.Name == name).Select(e => e.Data);

        private (StatusCode, byte[], string) Respond(CoapMessage request)
        {
            // Built the same way as the peer's Key, so each case matches the keys the tests wait
            // on.
            var key = request.UriQuery == "" ? request.UriPath : request.UriPath + "?" + request.UriQuery;
            switch ((Method)request.Code, key)
            {
                case (Method.POST, "hx/v0"): return (StatusCode.Created, null, Client);
                case (Method.GET, "hx/v0"): return (StatusCode.Content, _protobuf.ToProtobuf(new HxInfo { Name = "Radio One" }), null);
                case (Method.GET, Client): return (StatusCode.Content, _protobuf.ToProtobuf(new RegistrationInfo { SendRtp = 6000 }), null);
                // Returns the peer's own port, so traffic after this answer keeps going to the
                // same peer.
                case (Method.GET, Client + "/radio-control"): return (StatusCode.Content, _protobuf.ToProtobuf(new HxRadioControlInfo { CoapPort = (uint)_peer.Port }), null);
                case (Method.POST, Client):
                    // Interlocked because Respond runs on the peer's receive loop. With
                    // RejectFirstHeartbeat, only the first heartbeat gets 4.04 and later ones get
                    // 2.04.
                    return Interlocked.Increment(ref _heartbeatReplies) == 1 && RejectFirstHeartbeat ? (StatusCode.NotFound, null, null) : (StatusCode.Changed, null, null);
                case (Method.GET, Client + "/talk"): return (StatusCode.Content, _protobuf.ToProtobuf(new TalkStatus { Status = IntentStatus.Inactive }), null);
                case (Method.PUT, Client + "/talk/intent"): return (StatusCode.Created, null, null);
                case (Method.DELETE, Client + "/talk/intent"): return (StatusCode.Deleted, null, null);
                // No location in the answer, so no session is active when the service connects.
                case (Method.GET, "voice/v0/sessions/active"): return (StatusCode.Content, null, null);
                case (Method.GET, "voice/v0/sessions/1"): return (StatusCode.Content, _protobuf.ToProtobuf(Session(180, Reach.Unicast)), null);
                case (Method.GET, "voice/v0/sessions/1/talker"): return (StatusCode.Content, _protobuf.ToProtobuf(new TalkerStatus()), null);
                case (Method.DELETE, "voice/v0/sessions/1/membership"): return (StatusCode.Deleted, null, null);
                case (Method.GET, "emergency/v0"): return (StatusCode.Content, _protobuf.ToProtobuf(new EmergencyStatus { IsPresetEmergencySupported = true }), null);
                // The location points the service at selector 1, whose GET ConnectAndObserve waits
                // for.
                case (Method.GET, "comms/v0"): return (StatusCode.Content, null, "comms/v0/selectors/1");
                // Selector index 2 out of 3 is what CurrentGroupIndex reports after connecting.
                case (Method.GET, "comms/v0/selectors/1"): return (StatusCode.Content, _protobuf.ToProtobuf(new CommsSelectorInfo { Label = "Zone 1", SelectorCount = 3, SelectorIndex = 2 }), null);
                case (Method.PUT, "comms/v0/selectors/1?index=1"): return (StatusCode.Changed, null, null);
                case (Method.GET, "comms/v0/selectors/1?index=0"): return (StatusCode.Content, _protobuf.ToProtobuf(Comms(Reach.Multicast, "G0")), null);
                // Entry 1 is a unicast endpoint, and the batch test expects only entries 0 and 2
                // as members.
                case (Method.GET, "comms/v0/selectors/1?index=1"): return (StatusCode.Content, _protobuf.ToProtobuf(Comms(Reach.Unicast, "Bob")), null);
                case (Method.GET, "comms/v0/selectors/1?index=2"): return (StatusCode.Content, _protobuf.ToProtobuf(Comms(Reach.Multicast, "G2")), null);
                // Any request not listed, such as selector 9 or entry 3, gets 4.04.
                default: return (StatusCode.NotFound, null, null);
            }
        }

        /// <summary>
        /// Read by Respond, so a test sets it before calling Connect.
        /// </summary>
        private bool RejectFirstHeartbeat { get; set; }

        /// <summary>
        /// The caller is always Bob on a unicast endpoint. Only the status and the reach of the To
        /// side vary.
        /// </summary>
        private static SessionInfo Session(uint status, Reach toReach) => new SessionInfo
        {
            Status = status,
            From = new CommsEndpoint { Reach = Reach.Unicast, Label = "Bob", Uris = new List<string> { "sip:bob" } },
            To = new CommsEndpoint { Reach = toReach, Label = "Me", Uris = new List<string> { "sip:me" } }
        };

        private static CommsInfo Comms(Reach reach, string label)
            => new CommsInfo { Endpoint = new CommsEndpoint { Reach = reach, Label = label, Uris = new List<string> { "sip:" + label } } };

        private void ConnectAndObserve()
        {
            // Connect runs inside the pump context, so errors it raises there end up in
            // _context.Errors.
            _context.Run(() => _service.Connect("127.0.0.1", _peer.Port, 40000, "Phone"));
            // The GET of the selector follows the comms/v0 answer and serves as the sign that
            // setup got that far.
            _peer.WaitForRequest(Method.GET, "comms/v0/selectors/1");
        }

        [Fact]
        public void RegistersReadsTheRadioAndKeepsItAliveOrRegistersAgain()
        {
            // The first heartbeat will get 4.04, so this test goes through a drop and a second
            // registration.
            RejectFirstHeartbeat = true;
            _context.Run(() => _service.Connect("127.0.0.1", _peer.Port, 40000, "Phone"));

            // The registration payload carries the name and RTP port passed to Connect.
            var registration = _protobuf.FromProtobuf<HxClient>(_peer.WaitForRequest(Method.POST, "hx/v0").Payload);
            Assert.Equal("Phone", registration.Name);
            Assert.Equal(40000u, registration.ListenRtp);

            // The first heartbeat is refused: the link drops and the client registers again.
            WaitUntil(() => Events("Connected").Count() == 2);
            // The refused heartbeat gives exactly one Disconnected between the two Connected
            // events.
            Assert.Single(Events("Disconnected"));
            // A retransmission under load repeats a message id, so registrations are counted by id.
            Assert.Equal(2, _peer.Requests.Where(r => r.Code == (int)Method.POST && r.UriPath == "hx/v0").Select(r => r.MessageId).Distinct().Count());
            // 6000 is the SendRtp of the RegistrationInfo that Respond returns.
            Assert.Equal(6000, Events("RtpPort").First());
            Assert.Equal("Radio One", _service.CurrentRadioId);
            // The address given to Connect.
            Assert.Equal("127.0.0.1", _service.UnifyVehicleAddress);

            _peer.WaitForRequest(Method.GET, Client + "/talk");
            Assert.Empty(_context.Errors);
        }

        [Fact]
        public void NetworkChangeWhileConnectedRegistersAgainAndObservesAgain()
        {
            ConnectAndObserve();

            // The network change arrives through the messenger, not through CoAP.
            _messenger.Send(new NetworkChangedMessage(this));

            // The restart is taken up after the heartbeat wait, a third of the 10 s inactivity timeout.
            WaitUntil(() => Events("Connected").Count() == 2, 15);
            Assert.Single(Events("Disconnected"));
            Assert.Equal(2, _peer.Requests.Where(r => r.Code == (int)Method.POST && r.UriPath == "hx/v0").Select(r => r.MessageId).Distinct().Count());
            // Observation is set up again: two distinct registrations of comms/v0 with Observe 0.
            WaitUntil(() => _peer.Requests.Where(r => r.UriPath == "comms/v0" && r.Observe == 0).Select(r => r.MessageId).Distinct().Count() == 2);
            Assert.Empty(_context.Errors);
        }

        [Fact]
        public void StopBeforeConnectReturns() => Assert.True(_service.Stop().Wait(5000));

        [Fact]
        public void SessionNotificationsBecomeInvitesTalkersAndCallEnd()
        {
            ConnectAndObserve();

            // The active-session notification has no payload, only a location. The service follows
            // it to session 1, whose unicast answer gives an invite that needs accepting.
            _peer.Notify("voice/v0/sessions/active", null, "voice/v0/sessions/1");
            WaitUntil(() => Events("Invite").Any());
            var ringing = (Invite)Events("Invite").Single();
            Assert.True(ringing.NeedsAccepting);
            Assert.Equal(IdentType.Individual, ringing.DestinationAddress.IdentType);
            Assert.Equal("Bob", ringing.SourceAddress.Label);

            // The same session answered and turned into a group call gives a second invite.
            _peer.Notify("voice/v0/sessions/1", _protobuf.ToProtobuf(Session(200, Reach.Multicast)));
            // Status 200 with a multicast To side gives a second invite for the same session,
            // already accepted, with the To side's URIs as group identities.
            WaitUntil(() => Events("Invite").Count() == 2);
            var group = (Invite)Events("Invite").Last();
            Assert.False(group.NeedsAccepting);
            Assert.Equal(IdentType.Group, group.DestinationAddress.IdentType);
            Assert.Equal(new[] { "sip:me" }, group.DestinationAddress.Identities);

            // Receive audio available gives a Receiving event carrying the talker's first URI.
            _peer.Notify("voice/v0/sessions/1/talker", _protobuf.ToProtobuf(new TalkerStatus
            {
                IsRxAudioAvailable = true,
                IsTxAudioAvailable = false,
                Identity = new CommsEndpoint { Uris = new List<string> { "sip:dave" } }
            }));
            WaitUntil(() => Events("Receiving").Any());
            Assert.Equal("sip:dave", Events("Receiving").Single());

            // Bye leaves the session by deleting its membership.
            Assert.True(_service.Send(new Bye()).Result);
            _peer.WaitForRequest(Method.DELETE, "voice/v0/sessions/1/membership");

            // An active-session notification without a location ends the call.
            _peer.Notify("voice/v0/sessions/active", null);
            WaitUntil(() => Events("CallEnded").Any());
            Assert.Empty(_context.Errors);
        }

        [Fact]
        public void TalkSelectorAndEmergencyNotificationsAndRequests()
        {
            ConnectAndObserve();
            WaitUntil(() => Events("ZoneChanged").Any());
            // The zone id carries a leading slash, unlike the path the peer serves.
            Assert.Equal("/comms/v0/selectors/1", Events("ZoneChanged").Single());
            Assert.Equal(2, _service.CurrentGroupIndex);

            _peer.Notify(Client + "/talk", _protobuf.ToProtobuf(new TalkStatus { Status = IntentStatus.Active }));
            WaitUntil(() => Events("TalkIntentStatus").Contains(TalkIntentStatus.Active));

            // Talk Start sends its SSRC (77) in a TalkInfo PUT to the talk intent. Respond also
            // answers DELETE on that path for End.
            Assert.True(_service.Send(new Talk { TalkType = TalkType.Start, SsrcIdentifier = 77 }).Result);
            Assert.Equal(77u, _protobuf.FromProtobuf<TalkInfo>(_peer.WaitForRequest(Method.PUT, Client + "/talk/intent").Payload).SsrcIdentifier);
            Assert.True(_service.Send(new Talk { TalkType = TalkType.End, SsrcIdentifier = 77 }).Result);

            // Selector 9 gives false and selector 1 true. The peer table has a PUT answer only for
            // selector 1 at index 1.
            Assert.False(_service.SelectGroup("/comms/v0/selectors/9", 1).Result);
            Assert.True(_service.SelectGroup("/comms/v0/selectors/1", 1).Result);
            // The same zone with a new index changes only the group, so a single ZoneChanged
            // remains.
            _peer.Notify("comms/v0/selectors/1", _protobuf.ToProtobuf(new CommsSelectorInfo { Label = "Zone 1", SelectorCount = 3, SelectorIndex = 1 }));
            WaitUntil(() => Events("GroupChanged").Contains(1));
            Assert.Single(Events("ZoneChanged"));

            var (info, zone) = _service.GetCurrentCommsSelectorInfo();
            // With 3 entries, the batch from 0 ends at 3. Unicast entry 1 (Bob) is absent, and the
            // multicast entries 0 and 2 remain.
            var (endpoints, next) = _service.GetEndpointsBatched(zone, 0, 1000, info).Result;
            Assert.Equal(3, next);
            Assert.Equal(new[] { 0, 2 }, endpoints.Members.Select(m => m.Index));
            Assert.Equal(new[] { "G0", "G2" }, endpoints.Members.Select(m => m.Label));
            Assert.Equal("Radio One", endpoints.RadioId);

            // An entry past the radio's end is refused, which ends the batch at that index.
            var (none, stoppedAt) = _service.GetEndpointsBatched(zone, 2, 1000, new FakeCommsSelectorInfo { SelectorCount = 5 })
                .WaitAsync(TimeSpan.FromSeconds(5)).Result;
            // Starting at 2 with 5 claimed entries, entry 2 is read, then entry 3 gets 4.04. The
            // result is null, with 3 as the stopping index. WaitAsync bounds the wait to 5 s.
            Assert.Null(none);
            Assert.Equal(3, stoppedAt);

            // IsInEmergency gives EmergencyCallStarted, and IsPresetEmergencySupported gives
            // EmergencySupported.
            _peer.Notify("emergency/v0", _protobuf.ToProtobuf(new EmergencyStatus { IsPresetEmergencySupported = true, IsInEmergency = true }));
            WaitUntil(() => Events("EmergencyStarted").Any());
            Assert.True(_service.EmergencySupported);
            Assert.Empty(_context.Errors);
        }
    }
}
