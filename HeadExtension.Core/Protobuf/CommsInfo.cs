/*
 * protobuf-net contract wrapping one optional CommsEndpoint as field 1.
 */
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_CommsInfo")]
    public class CommsInfo
    {

        [ProtoMember(1, IsRequired = false, Name = @"endpoint")]
        public CommsEndpoint Endpoint { get; set; }

    }
}
