// Stands in for the radio's CoAP server: RFC 7252 requests over UDP (piggybacked answers to CON, NON answers to NON,
// duplicate detection) and RFC 7641 observe (register, deregister, RST), using stubs/Coap's message codec.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CoAP;

namespace RadioStandIn
{
    public class CoapRequest
    {
        public Method Method { get; set; }
        public string Path { get; set; }
        public string Query { get; set; }
        public byte[] Payload { get; set; }
        public IPEndPoint From { get; set; }
    }

    public class CoapReply
    {
        public CoapReply(int code, byte[] payload = null, string locationPath = null)
        {
            Code = code;
            Payload = payload;
            LocationPath = locationPath;
        }

        public int Code { get; }
        public byte[] Payload { get; }
        public string LocationPath { get; }
    }

    public class CoapServer : IDisposable
    {
        private class Observer
        {
            public IPEndPoint EndPoint;
            public byte[] Token;
            public string Path;
            public int LastMessageId = -1;
        }

        /// <summary>
        /// Answers are remembered for 60 seconds, well short of the 247-second EXCHANGE_LIFETIME
        /// that RFC 7252 derives from its default transmission parameters. Tick purges them every
        /// 250 ms, so a duplicate arriving after a minute finds no entry and is handled again as a
        /// new request.
        /// </summary>
        private static readonly TimeSpan _exchangeLifetime = TimeSpan.FromSeconds(60);

        private readonly UdpClient _socket;
        private readonly object _sync;
        private readonly Func<CoapRequest, CoapReply> _handle;
        private readonly Action<string> _print;
        private readonly List<Observer> _observers = new List<Observer>();
        private readonly Dictionary<(string, int), (byte[] Reply, DateTime Time)> _recent = new Dictionary<(string, int), (byte[], DateTime)>();
        private int _messageId = new Random().Next(0x10000);
        private uint _observeSequence = 2;

        /// <summary>The handler and Notify run under sync, the lock the radio's state uses too.</summary>
        public CoapServer(IPEndPoint endPoint, object sync, Func<CoapRequest, CoapReply> handle, Action<string> print)
        {
            _sync = sync;
            _handle = handle;
            _print = print;
            _socket = new UdpClient(endPoint);
            new Thread(ReceiveLoop) { IsBackground = true, Name = "coap-receive" }.Start();
        }

        private void ReceiveLoop()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] data;
                try
                {
                    data = _socket.Receive(ref from);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // An ICMP port unreachable from an earlier send surfaces here on some systems.
                    continue;
                }

                CoapMessage message;
                try
                {
                    message = CoapMessage.Decode(data);
                }
                catch (FormatException)
                {
                    continue;
                }

                lock (_sync)
                {
                    Process(message, from);
                }
            }
        }

        private void Process(CoapMessage message, IPEndPoint from)
        {
            if (message.Type == MessageType.RST)
            {
                // Only the message ID of each observer's latest notification is kept. An RST
                // answering an earlier notification therefore matches nothing and removes no
                // observer, whereas under RFC 7641 an RST in reply to a notification ends that
                // observation.
                foreach (var observer in _observers.Where(o => o.EndPoint.Equals(from) && o.LastMessageId == message.MessageId).ToList())
                {
                    _observers.Remove(observer);
                    _print($"observe reset {observer.Path}");
                }
                return;
            }
            if (message.Type == MessageType.ACK || !message.IsRequest)
            {
                if (message.Type == MessageType.CON)
                {
                    Send(CoapMessage.CreateRst(message), from);
                }
                return;
            }

            var key = (from.ToString(), message.MessageId);
            if (_recent.TryGetValue(key, out var recent))
            {
                SendBytes(recent.Reply, from);
                return;
            }

            var request = new CoapRequest
            {
                Method = (Method)message.Code,
                Path = "/" + message.UriPath,
                Query = message.UriQuery,
                Payload = message.Payload,
                From = from
            };
            var reply = _handle(request);

            var response = message.Type == MessageType.CON
                ? CoapMessage.CreateAck(message, reply.Code)
                : new CoapMessage { Type = MessageType.NON, Code = reply.Code, MessageId = NextMessageId(), Token = message.Token };
            Fill(response, reply);

            if (request.Method == Method.GET && message.Observe.HasValue)
            {
                var existing = _observers.FirstOrDefault(o => o.EndPoint.Equals(from) && o.Token.SequenceEqual(message.Token));
                if (existing != null)
                {
                    _observers.Remove(existing);
                }
                if (message.Observe == 0 && reply.Code == (int)StatusCode.Content && request.Query.Length == 0)
                {
                    _observers.Add(new Observer { EndPoint = from, Token = message.Token, Path = request.Path });
                    response.Observe = _observeSequence++;
                    if (existing == null)
                    {
                        _print($"observe {request.Path}");
                    }
                }
                else if (message.Observe == 1 && existing != null)
                {
                    _print($"observe cancel {request.Path}");
                }
            }

            var bytes = response.Encode();
            _recent[key] = (bytes, DateTime.UtcNow);
            SendBytes(bytes, from);
        }

        private static void Fill(CoapMessage response, CoapReply reply)
        {
            response.Payload = reply.Payload;
            if (!string.IsNullOrEmpty(reply.LocationPath))
            {
                response.LocationPath = reply.LocationPath;
            }
        }

        /// <summary>Sends each observer of path its current representation as a NON notification.</summary>
        public void Notify(string path)
        {
            lock (_sync)
            {
                foreach (var observer in _observers.Where(o => o.Path == path).ToList())
                {
                    var reply = _handle(new CoapRequest { Method = Method.GET, Path = path, Query = "", From = observer.EndPoint });
                    var notification = new CoapMessage
                    {
                        Type = MessageType.NON,
                        Code = reply.Code,
                        MessageId = NextMessageId(),
                        Token = observer.Token
                    };
                    Fill(notification, reply);
                    if (reply.Code == (int)StatusCode.Content)
                    {
                        notification.Observe = _observeSequence++;
                    }
                    else
                    {
                        // A notification that is not 2.05 ends the observation (RFC 7641 3.2).
                        _observers.Remove(observer);
                    }
                    observer.LastMessageId = notification.MessageId;
                    Send(notification, observer.EndPoint);
                }
            }
        }

        /// <summary>Forgets the observers of path (a session that has ended) without telling them.</summary>
        public void DropObservers(string path)
        {
            lock (_sync)
            {
                _observers.RemoveAll(o => o.Path == path);
            }
        }

        /// <summary>Forgets every observer of a client endpoint (a registration that timed out).</summary>
        public void DropObservers(IPEndPoint endPoint)
        {
            lock (_sync)
            {
                _observers.RemoveAll(o => o.EndPoint.Equals(endPoint));
            }
        }

        /// <summary>Forgets remembered answers older than the exchange lifetime.</summary>
        public void Purge()
        {
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                foreach (var key in _recent.Where(r => now - r.Value.Time > _exchangeLifetime).Select(r => r.Key).ToList())
                {
                    _recent.Remove(key);
                }
            }
        }

        private int NextMessageId()
        {
            _messageId = (_messageId + 1) & 0xFFFF;
            return _messageId;
        }

        private void Send(CoapMessage message, IPEndPoint to) => SendBytes(message.Encode(), to);

        private void SendBytes(byte[] bytes, IPEndPoint to)
        {
            try
            {
                _socket.Send(bytes, bytes.Length, to);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _socket.Dispose();
        }
    }
}
