// Stands in for Garteno's CoAP client: observe registrations (RFC 7641) on a shared CoAPEndPoint.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CoAP;
using CoAP.Net;

namespace Garteno.Coap
{
    public class CoapClient
    {
        private readonly HashSet<OptionType> _removedOptions = new HashSet<OptionType>();

        public enum FailReason
        {
            Rejected,
            TimedOut
        }

        public IEndPoint EndPoint { get; set; }
        public Uri Uri { get; set; }

        /// <summary>Leaves the option out of every request this client builds from Uri.</summary>
        public void RemoveOptions(OptionType type) => _removedOptions.Add(type);

        /// <summary>
        /// Registers with a GET carrying Observe 0 and completes once it is sent. Every response and notification
        /// goes to notify (error codes too); a time-out or RST goes to error. A response that is not a success or
        /// carries no Observe option ends the relation.
        /// </summary>
        public async Task<CoapObserveRelation> ObserveAsync(Action<Response> notify, Action<FailReason> error)
        {
            var request = BuildRequest(EndPoint, Uri);
            request.Observe = 0;
            var relation = new CoapObserveRelation(this, request);
            request.Respond += (sender, args) =>
            {
                if (relation.Canceled)
                {
                    return;
                }
                if (!args.Response.IsSuccess || args.Response.Message.Observe == null)
                {
                    relation.End();
                }
                notify?.Invoke(args.Response);
            };
            request.TimedOut += (sender, args) => Fail(relation, error, FailReason.TimedOut);
            request.Rejected += (sender, args) => Fail(relation, error, FailReason.Rejected);
            request.Cancelled += (sender, args) => relation.End();
            request.ExceptionOccured += (sender, exception) => relation.End();
            await request.Send();
            return relation;
        }

        private static void Fail(CoapObserveRelation relation, Action<FailReason> error, FailReason reason)
        {
            if (relation.Canceled)
            {
                return;
            }
            relation.End();
            error?.Invoke(reason);
        }

        internal Request BuildRequest(IEndPoint endPoint, Uri uri)
        {
            var request = new Request(Method.GET)
            {
                EndPoint = endPoint,
                URI = uri
            };
            foreach (var type in _removedOptions)
            {
                request.RemoveOptions(type);
            }
            return request;
        }
    }

    public class CoapObserveRelation
    {
        private readonly CoapClient _client;
        private readonly Request _request;

        internal CoapObserveRelation(CoapClient client, Request request)
        {
            _client = client;
            _request = request;
        }

        public bool Canceled { get; private set; }

        /// <summary>Forgets the relation; the next notification is answered with RST.</summary>
        public void ReactiveCancel() => End();

        /// <summary>Forgets the relation and deregisters with a GET carrying Observe 1 and the same token; completes once sent.</summary>
        public Task ProactiveCancel()
        {
            End();
            var request = _client.BuildRequest(_request.EndPoint, _request.URI);
            request.Token = _request.Token;
            request.Observe = 1;
            return request.Send();
        }

        internal void End()
        {
            Canceled = true;
            (_request.EndPoint as CoAPEndPoint)?.Forget(_request);
        }
    }
}
