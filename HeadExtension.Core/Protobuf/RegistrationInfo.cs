/*
 * protobuf-net contract carrying one optional send_rtp value as field 1.
 */
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_RegistrationInfo")]
    public class RegistrationInfo
    {

        [ProtoMember(1, IsRequired = false, Name = @"send_rtp")]
        public uint SendRtp { get; set; }
    }
}
