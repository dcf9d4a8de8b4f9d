/*
 * protobuf-net contract carrying one optional SSRC identifier as field 1.
 */
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_TalkInfo")]
    public class TalkInfo
    {

        [ProtoMember(1, IsRequired = false, Name = @"ssrc_identifier")]
        public uint SsrcIdentifier { get; set; }
    }
}
