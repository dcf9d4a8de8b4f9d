// Stands in for the vehicle radio's state and its CoAP resources (registration, talk, sessions, emergency, comms
// selector) as CoapService uses them, plus the typed commands that play the radio's own side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using CoAP;
using HeadExtension.Core.Protobuf;
using ProtoBuf;

namespace RadioStandIn
{
    public class RadioDevice : IDisposable
    {
        private class Client
        {
            public int Id;
            public string Name;
            public IPEndPoint CoapEndPoint;
            public IPEndPoint RtpEndPoint;
            public TimeSpan Timeout;
            public DateTime LastSeen;
            public IntentStatus Talk = IntentStatus.Inactive;
        }

        private class Call
        {
            public int Id;
            public uint Status;
            public bool OriginatedLocally;
            public CommsEndpoint From;
            public CommsEndpoint To;
            public string RemoteTalker;
            public Client FloorHolder;
        }

        private const string _selectorPath = "comms/v0/selectors/1";
        private const uint _ringing = 180;
        private const uint _ok = 200;

        private readonly object _sync = new object();
        private readonly string _name;
        private readonly string _zone;
        private readonly int _coapPort;
        private readonly List<CommsEndpoint> _groups;
        private readonly Action<string> _print;
        private readonly CoapServer _server;
        private readonly RtpLink _rtp;
        private readonly Timer _timer;
        private readonly Dictionary<int, Client> _clients = new Dictionary<int, Client>();
        private int _nextClientId = 1;
        private int _nextCallId = 1;
        private int _selectorIndex;
        private Call _call;
        private bool _emergency;

        public RadioDevice(IPAddress address, int coapPort, int rtpPort, string name, string zone, List<CommsEndpoint> groups, Action<string> print)
        {
            _name = name;
            _zone = zone;
            _groups = groups;
            _print = print;
            _selectorIndex = Math.Max(0, groups.FindIndex(g => g.Reach != Reach.Unicast));
            _rtp = new RtpLink(address, rtpPort, print);
            _server = new CoapServer(new IPEndPoint(address, coapPort), _sync, Handle, print);
            _coapPort = coapPort;
            _timer = new Timer(_ => Tick(), null, 250, 250);
            _print($"radio \"{_name}\" listening coap {address}:{coapPort} rtp {address}:{_rtp.Port} zone \"{_zone}\" entries {_groups.Count} selected {_selectorIndex}");
        }

        private static byte[] ToBytes<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, value);
                return stream.ToArray();
            }
        }

        private static T FromBytes<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes ?? new byte[0]))
            {
                return Serializer.Deserialize<T>(stream);
            }
        }

        private static CoapReply Reply(StatusCode code, byte[] payload = null, string locationPath = null) => new CoapReply((int)code, payload, locationPath);

        private static CoapReply MethodNotAllowed() => new CoapReply(133);

        private CoapReply Handle(CoapRequest request)
        {
            lock (_sync)
            {
                var path = request.Path.Trim('/').Split('/');
                var method = request.Method;
                switch (path)
                {
                    case ["hx", "v0"]:
                        return method == Method.POST ? Register(request)
                            : method == Method.GET ? Reply(StatusCode.Content, ToBytes(new HxInfo { Name = _name, Connections = (uint)_clients.Count }))
                            : MethodNotAllowed();
                    case ["hx", "v0", "clients", var id, .. var rest] when int.TryParse(id, out var clientId) && _clients.TryGetValue(clientId, out var client):
                        return HandleClient(client, rest, request);
                    case ["voice", "v0", "sessions", "active"]:
                        return method == Method.GET
                            ? Reply(StatusCode.Content, null, _call == null ? null : $"voice/v0/sessions/{_call.Id}")
                            : MethodNotAllowed();
                    case ["voice", "v0", "sessions", var id, .. var rest] when _call != null && id == _call.Id.ToString():
                        return HandleSession(rest, request);
                    case ["emergency", "v0"]:
                        return method == Method.GET
                            ? Reply(StatusCode.Content, ToBytes(new EmergencyStatus { IsInEmergency = _emergency, IsPresetEmergencySupported = true }))
                            : MethodNotAllowed();
                    case ["emergency", "v0", "intent"]:
                        if (method != Method.PUT)
                        {
                            return MethodNotAllowed();
                        }
                        _print($"emergency activated by client {request.From}");
                        SetEmergency(true);
                        return Reply(StatusCode.Created);
                    case ["comms", "v0"]:
                        return method == Method.GET ? Reply(StatusCode.Content, null, _selectorPath) : MethodNotAllowed();
                    case ["comms", "v0", "selectors", "1"]:
                        return HandleSelector(request);
                    default:
                        return Reply(StatusCode.NotFound);
                }
            }
        }

        private CoapReply Register(CoapRequest request)
        {
            var hxClient = FromBytes<HxClient>(request.Payload);
            // A registration from the same endpoint replaces the one made before.
            foreach (var old in _clients.Values.Where(c => c.CoapEndPoint.Equals(request.From)).ToList())
            {
                RemoveClient(old, "re-registered");
            }
            var client = new Client
            {
                Id = _nextClientId++,
                Name = hxClient.Name,
                CoapEndPoint = request.From,
                RtpEndPoint = new IPEndPoint(request.From.Address, (int)hxClient.ListenRtp),
                Timeout = TimeSpan.FromSeconds(hxClient.InactivityTimeout == 0 ? 10 : hxClient.InactivityTimeout),
                LastSeen = DateTime.UtcNow
            };
            _clients[client.Id] = client;
            _print($"registered client {client.Id} name \"{client.Name}\" from {request.From} rtp {client.RtpEndPoint} timeout {client.Timeout.TotalSeconds}s");
            UpdateTone();
            return Reply(StatusCode.Created, null, $"hx/v0/clients/{client.Id}");
        }

        private CoapReply HandleClient(Client client, string[] rest, CoapRequest request)
        {
            var method = request.Method;
            switch (rest)
            {
                case []:
                    if (method == Method.POST)
                    {
                        client.LastSeen = DateTime.UtcNow;
                        _print($"heartbeat client {client.Id}");
                        return Reply(StatusCode.Changed);
                    }
                    return method == Method.GET ? Reply(StatusCode.Content, ToBytes(new RegistrationInfo { SendRtp = (uint)_rtp.Port })) : MethodNotAllowed();
                case ["radio-control"]:
                    return method == Method.GET ? Reply(StatusCode.Content, ToBytes(new HxRadioControlInfo { CoapPort = (uint)_coapPort })) : MethodNotAllowed();
                case ["talk"]:
                    return method == Method.GET ? Reply(StatusCode.Content, ToBytes(new TalkStatus { Status = client.Talk })) : MethodNotAllowed();
                case ["talk", "intent"]:
                    return method == Method.PUT ? TalkStart(client, request)
                        : method == Method.DELETE ? TalkEnd(client)
                        : MethodNotAllowed();
                default:
                    return Reply(StatusCode.NotFound);
            }
        }

        private CoapReply TalkStart(Client client, CoapRequest request)
        {
            var ssrc = FromBytes<TalkInfo>(request.Payload).SsrcIdentifier;
            var created = false;
            if (_call == null)
            {
                var group = _groups[_selectorIndex];
                _call = new Call
                {
                    Id = _nextCallId++,
                    Status = _ok,
                    OriginatedLocally = true,
                    From = new CommsEndpoint { Reach = Reach.Unicast, Label = client.Name, Uris = new List<string>() },
                    To = group
                };
                created = true;
                _print($"call {_call.Id} started by client {client.Id} on group {_selectorIndex} \"{group.Label}\"");
            }

            var free = _call.Status == _ok && _call.RemoteTalker == null && (_call.FloorHolder == null || _call.FloorHolder == client);
            if (free)
            {
                _call.FloorHolder = client;
                _print($"talk start client {client.Id} ssrc {ssrc} call {_call.Id}");
                SetTalk(client, IntentStatus.Active);
                if (!created)
                {
                    NotifyTalker();
                }
            }
            else
            {
                var holder = _call.RemoteTalker ?? (_call.FloorHolder != null ? $"client {_call.FloorHolder.Id}" : "call not answered");
                _print($"talk inhibited client {client.Id} ({holder})");
                SetTalk(client, IntentStatus.Inhibited);
            }

            if (created)
            {
                _server.Notify("/voice/v0/sessions/active");
            }
            return Reply(created ? StatusCode.Created : StatusCode.Changed);
        }

        private CoapReply TalkEnd(Client client)
        {
            _print($"talk end client {client.Id}");
            if (_call != null && _call.FloorHolder == client)
            {
                _call.FloorHolder = null;
                NotifyTalker();
            }
            SetTalk(client, IntentStatus.Inactive);
            return Reply(StatusCode.Deleted);
        }

        private void SetTalk(Client client, IntentStatus status)
        {
            if (client.Talk != status)
            {
                client.Talk = status;
                _server.Notify($"/hx/v0/clients/{client.Id}/talk");
            }
        }

        private CoapReply HandleSession(string[] rest, CoapRequest request)
        {
            var method = request.Method;
            switch (rest)
            {
                case []:
                    return method == Method.GET
                        ? Reply(StatusCode.Content, ToBytes(new SessionInfo { Status = _call.Status, OriginatedLocally = _call.OriginatedLocally, From = _call.From, To = _call.To, IsEmergency = _emergency }))
                        : MethodNotAllowed();
                case ["talker"]:
                    return method == Method.GET ? Reply(StatusCode.Content, ToBytes(TalkerOf(_call))) : MethodNotAllowed();
                case ["membership"]:
                    if (method == Method.PUT)
                    {
                        if (_call.Status == _ringing)
                        {
                            _call.Status = _ok;
                            _print($"membership answer call {_call.Id}");
                            _server.Notify($"/voice/v0/sessions/{_call.Id}");
                        }
                        else
                        {
                            _print($"membership join call {_call.Id}");
                        }
                        return Reply(StatusCode.Changed);
                    }
                    if (method == Method.DELETE)
                    {
                        _print($"membership {(_call.Status == _ringing ? "reject" : "bye")} call {_call.Id}");
                        EndCall();
                        return Reply(StatusCode.Deleted);
                    }
                    return MethodNotAllowed();
                default:
                    return Reply(StatusCode.NotFound);
            }
        }

        private static TalkerStatus TalkerOf(Call call)
        {
            if (call.FloorHolder != null)
            {
                return new TalkerStatus
                {
                    Identity = new CommsEndpoint { Reach = Reach.Unicast, Label = call.FloorHolder.Name, Uris = new List<string>() },
                    IsRxAudioAvailable = false,
                    IsTxAudioAvailable = true
                };
            }
            if (call.RemoteTalker != null)
            {
                return new TalkerStatus
                {
                    Identity = Person(call.RemoteTalker),
                    IsRxAudioAvailable = true,
                    IsTxAudioAvailable = false
                };
            }
            return new TalkerStatus { IsRxAudioAvailable = false, IsTxAudioAvailable = false };
        }

        private static CommsEndpoint Person(string name) => new CommsEndpoint
        {
            Reach = Reach.Unicast,
            Label = name,
            Uris = new List<string> { $"sip:{name.Replace(' ', '.')}@radio.local" }
        };

        private CoapReply HandleSelector(CoapRequest request)
        {
            var query = request.Query;
            int? index = null;
            if (query.StartsWith("index=") && int.TryParse(query.Substring("index=".Length), out var parsed))
            {
                index = parsed;
            }
            else if (query.Length > 0)
            {
                return Reply(StatusCode.BadRequest);
            }

            if (request.Method == Method.GET)
            {
                if (index == null)
                {
                    return Reply(StatusCode.Content, ToBytes(new CommsSelectorInfo { Label = _zone, SelectorCount = (uint)_groups.Count, SelectorIndex = (uint)_selectorIndex }));
                }
                return index >= 0 && index < _groups.Count
                    ? Reply(StatusCode.Content, ToBytes(new CommsInfo { Endpoint = _groups[index.Value] }))
                    : Reply(StatusCode.NotFound);
            }
            if (request.Method == Method.PUT)
            {
                if (index == null || !Select(index.Value, $"client {request.From}"))
                {
                    return Reply(StatusCode.BadRequest);
                }
                return Reply(StatusCode.Changed);
            }
            return MethodNotAllowed();
        }

        private bool Select(int index, string by)
        {
            if (index < 0 || index >= _groups.Count || _groups[index].Reach == Reach.Unicast)
            {
                return false;
            }
            _selectorIndex = index;
            _print($"group selected {index} \"{_groups[index].Label}\" by {by}");
            _server.Notify("/" + _selectorPath);
            return true;
        }

        private void SetEmergency(bool on)
        {
            if (_emergency == on)
            {
                return;
            }
            _emergency = on;
            _print($"emergency {(on ? "on" : "off")}");
            _server.Notify("/emergency/v0");
        }

        private void NotifyTalker()
        {
            if (_call != null)
            {
                _server.Notify($"/voice/v0/sessions/{_call.Id}/talker");
            }
            UpdateTone();
        }

        private void UpdateTone()
        {
            var targets = _clients.Values.Where(c => c.RtpEndPoint.Port != 0).Select(c => c.RtpEndPoint).ToList();
            if (_call?.RemoteTalker != null && _call.Status == _ok && targets.Count > 0)
            {
                _rtp.StartTone(targets);
            }
            else
            {
                _rtp.StopTone();
            }
        }

        private void EndCall()
        {
            var call = _call;
            _call = null;
            _print($"call {call.Id} ended");
            UpdateTone();
            if (call.FloorHolder != null)
            {
                SetTalk(call.FloorHolder, IntentStatus.Inactive);
            }
            _server.Notify("/voice/v0/sessions/active");
            // The client cancels its session observers itself once the active session is gone.
            _server.DropObservers($"/voice/v0/sessions/{call.Id}");
            _server.DropObservers($"/voice/v0/sessions/{call.Id}/talker");
        }

        private void RemoveClient(Client client, string why)
        {
            _clients.Remove(client.Id);
            _print($"client {client.Id} {why}");
            if (_call?.FloorHolder == client)
            {
                _call.FloorHolder = null;
                NotifyTalker();
            }
            UpdateTone();
        }

        private void Tick()
        {
            _rtp.CheckIdle();
            _server.Purge();
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                foreach (var client in _clients.Values.Where(c => now - c.LastSeen > c.Timeout).ToList())
                {
                    RemoveClient(client, "timed out");
                    if (!_clients.Values.Any(c => c.CoapEndPoint.Equals(client.CoapEndPoint)))
                    {
                        _server.DropObservers(client.CoapEndPoint);
                    }
                }
            }
        }

        public const string Usage = "commands: group TALKER | private CALLER | talk NAME | stop | end | select INDEX | emergency on|off | quit";

        /// <summary>Runs one typed command; returns false for quit.</summary>
        public bool Command(string line)
        {
            var words = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            var argument = words.Length > 1 ? words[1].Trim() : "";
            lock (_sync)
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "group" when argument.Length > 0:
                        if (StartCall(false, argument))
                        {
                            NotifyTalker();
                        }
                        break;
                    case "private" when argument.Length > 0:
                        StartCall(true, argument);
                        break;
                    case "talk" when argument.Length > 0:
                        if (_call == null)
                        {
                            _print("error: no call");
                        }
                        else if (_call.Status != _ok)
                        {
                            _print($"error: call {_call.Id} is not answered");
                        }
                        else if (_call.FloorHolder != null)
                        {
                            _print($"error: client {_call.FloorHolder.Id} holds the floor");
                        }
                        else
                        {
                            // The remote talker is only the typed name, with no received
                            // transmission behind it, unlike on the radio, where the talker is a
                            // party actually transmitting on the call.
                            _call.RemoteTalker = argument;
                            _print($"talker {argument} call {_call.Id}");
                            NotifyTalker();
                        }
                        break;
                    case "stop":
                        if (_call?.RemoteTalker == null)
                        {
                            _print("error: no remote talker");
                        }
                        else
                        {
                            _print($"talker {_call.RemoteTalker} stopped call {_call.Id}");
                            _call.RemoteTalker = null;
                            NotifyTalker();
                        }
                        break;
                    case "end":
                        if (_call == null)
                        {
                            _print("error: no call");
                        }
                        else
                        {
                            EndCall();
                        }
                        break;
                    case "select" when int.TryParse(argument, out var index):
                        if (!Select(index, "radio"))
                        {
                            _print($"error: {index} is not a talk group index");
                        }
                        break;
                    case "emergency" when argument == "on" || argument == "off":
                        SetEmergency(argument == "on");
                        break;
                    case "quit":
                        return false;
                    default:
                        _print(Usage);
                        break;
                }
            }
            return true;
        }

        private bool StartCall(bool individual, string remote)
        {
            if (_call != null)
            {
                _print($"error: call {_call.Id} is running (end it first)");
                return false;
            }
            _call = new Call
            {
                Id = _nextCallId++,
                Status = individual ? _ringing : _ok,
                OriginatedLocally = false,
                From = Person(remote),
                To = individual ? Person(_name) : _groups[_selectorIndex],
                RemoteTalker = individual ? null : remote
            };
            _print(individual
                ? $"call {_call.Id} private from {remote} ringing"
                : $"call {_call.Id} group {_selectorIndex} \"{_call.To.Label}\" talker {remote}");
            _server.Notify("/voice/v0/sessions/active");
            return true;
        }

        public void Dispose()
        {
            _timer.Dispose();
            _server.Dispose();
            _rtp.Dispose();
        }
    }
}
