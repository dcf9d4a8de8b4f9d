/*
 * protobuf-net contract describing a client: its name, an inactivity timeout and a listen_rtp
 * value, as fields 1 to 3, all optional.
 */
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_HxClient")]
    public class HxClient
    {

        [ProtoMember(1, IsRequired = false, Name = @"name")]
        public string Name { get; set; }

        [ProtoMember(2, IsRequired = false, Name = @"inactivity_timeout")]
        public uint InactivityTimeout { get; set; }

        [ProtoMember(3, IsRequired = false, Name = @"listen_rtp")]
        public uint ListenRtp { get; set; }

    }
}
