// Stands in for the CoAP library's request: a confirmable request sent through a CoAPEndPoint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CoAP.Net;

namespace CoAP
{
    public class Request
    {
        private const int _defaultPort = 5683;
        private readonly List<CoapOption> _options = new List<CoapOption>();
        private Uri _uri;

        public Request(Method method)
        {
            Method = method;
        }

        public event EventHandler<ResponseEventArgs> Respond;
        public event EventHandler Cancelled;
        public event EventHandler TimedOut;
        public event EventHandler Rejected;
        public event EventHandler<Exception> ExceptionOccured;

        public Method Method { get; }
        public IEndPoint EndPoint { get; set; }
        public byte[] Payload { get; set; }

        /// <summary>The message id, set when sent.</summary>
        public int ID { get; internal set; }

        /// <summary>Setting it rebuilds the Uri-Port, Uri-Path and Uri-Query options.</summary>
        public Uri URI
        {
            get => _uri;
            set
            {
                _uri = value;
                _options.RemoveAll(o => o.Number == OptionType.UriPort || o.Number == OptionType.UriPath || o.Number == OptionType.UriQuery);
                // No Uri-Host option is ever added, even when the URI names a DNS host. RFC 7252
                // would include one in that case, so the server sees only the port, path and
                // query.
                if (!value.IsDefaultPort)
                {
                    _options.Add(CoapOption.FromUInt(OptionType.UriPort, (uint)value.Port));
                }
                if (value.AbsolutePath != "/")
                {
                    foreach (var segment in value.AbsolutePath.Substring(1).Split('/'))
                    {
                        _options.Add(CoapOption.FromString(OptionType.UriPath, Uri.UnescapeDataString(segment)));
                    }
                }
                if (value.Query.Length > 1)
                {
                    foreach (var argument in value.Query.Substring(1).Split('&'))
                    {
                        _options.Add(CoapOption.FromString(OptionType.UriQuery, Uri.UnescapeDataString(argument)));
                    }
                }
            }
        }

        public string UriPath => string.Join("/", _options.Where(o => o.Number == OptionType.UriPath).Select(o => o.StringValue));

        internal byte[] Token { get; set; }
        internal uint? Observe { get; set; }
        /// <summary>An observe registration keeps its token for the notifications that follow.</summary>
        internal bool KeepsToken => Observe == 0;

        public bool RemoveOptions(OptionType type) => _options.RemoveAll(o => o.Number == type) > 0;

        /// <summary>Completes once the request is sent; the outcome arrives through the events.</summary>
        public Task Send()
        {
            try
            {
                ((CoAPEndPoint)EndPoint).Send(this);
                return Task.CompletedTask;
            }
            catch (OperationCanceledException)
            {
                // The endpoint has been stopped.
                OnCancelled();
                return Task.CompletedTask;
            }
            catch (Exception exception)
            {
                OnException(exception);
                return Task.FromException(exception);
            }
        }

        public void Cancel()
        {
            (EndPoint as CoAPEndPoint)?.Forget(this);
            OnCancelled();
        }

        internal IPEndPoint GetDestination()
        {
            var host = _uri.DnsSafeHost;
            if (!IPAddress.TryParse(host, out var address))
            {
                address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            }
            return new IPEndPoint(address, _uri.Port > 0 ? _uri.Port : _defaultPort);
        }

        internal CoapMessage ToMessage(int messageId)
        {
            var message = new CoapMessage
            {
                Type = MessageType.CON,
                Code = (int)Method,
                MessageId = messageId,
                Token = Token,
                Payload = Payload
            };
            message.Options.AddRange(_options);
            message.Observe = Observe;
            return message;
        }

        internal void OnResponse(Response response) => Respond?.Invoke(this, new ResponseEventArgs(response));
        internal void OnTimedOut() => TimedOut?.Invoke(this, EventArgs.Empty);
        internal void OnRejected() => Rejected?.Invoke(this, EventArgs.Empty);
        internal void OnException(Exception exception) => ExceptionOccured?.Invoke(this, exception);

        internal void OnCancelled() => Cancelled?.Invoke(this, EventArgs.Empty);
    }
}
