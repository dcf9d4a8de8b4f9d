/*
 * protobuf-net contract holding one optional IntentStatus as field 1.
 */
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_TalkStatus")]
    public class TalkStatus
    {

        [ProtoMember(1, IsRequired = false, Name = @"status")]
        public IntentStatus Status { get; set; }
    }
}
