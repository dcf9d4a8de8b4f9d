/*
 * protobuf-net contract carrying one optional CoAP port number as field 1.
 */
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_HxRadioControlInfo")]
    public class HxRadioControlInfo
    {
        [ProtoMember(1, IsRequired = false, Name = @"coap_port")]
        public uint CoapPort { get; set; }
    }
}
