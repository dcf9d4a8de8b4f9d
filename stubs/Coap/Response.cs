// Stands in for the CoAP library's response: a received response or notification.
using System;

namespace CoAP
{
    public class Response
    {
        internal Response(CoapMessage message)
        {
            Message = message;
        }

        internal CoapMessage Message { get; }

        public int Code => Message.Code;
        public StatusCode StatusCode => (StatusCode)Message.Code;
        public byte[] Payload => Message.Payload;
        public bool IsSuccess => Message.Code >> 5 == 2;

        /// <summary>Location-Path segments joined with '/'; empty when absent.</summary>
        public string LocationPath => Message.LocationPath;

        /// <summary>e.g. "2.05 Content".</summary>
        public string CodeString
        {
            get
            {
                var text = $"{Message.Code >> 5}.{Message.Code & 0x1F:D2}";
                return Enum.IsDefined(typeof(StatusCode), Message.Code) ? text + " " + StatusCode : text;
            }
        }
    }

    public class ResponseEventArgs : EventArgs
    {
        public ResponseEventArgs(Response response)
        {
            Response = response;
        }

        public Response Response { get; }
    }
}
