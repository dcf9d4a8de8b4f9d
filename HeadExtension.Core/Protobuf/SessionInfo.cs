/*
 * protobuf-net contract for a call session: status, whether it started locally, from and to
 * endpoints, priority and an emergency flag, fields 1 to 6. Absent fields keep their defaults: 0,
 * false or null.
 */
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_SessionInfo")]
    public class SessionInfo
    {

        [ProtoMember(1, IsRequired = false, Name = @"status")]
        public uint Status { get; set; }

        [ProtoMember(2, IsRequired = false, Name = @"originated_locally")]
        public bool OriginatedLocally { get; set; }

        [ProtoMember(3, IsRequired = false, Name = @"from")]
        public CommsEndpoint From { get; set; }

        [ProtoMember(4, IsRequired = false, Name = @"to")]
        public CommsEndpoint To { get; set; }

        [ProtoMember(5, IsRequired = false, Name = @"priority")]
        public uint Priority { get; set; }

        [ProtoMember(6, IsRequired = false, Name = @"is_emergency")]
        public bool IsEmergency { get; set; }
    }
}
