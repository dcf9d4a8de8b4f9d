/*
 * protobuf-net contract for an endpoint: a reach, a label and a list of URIs as fields 1 to 3, all
 * optional on the wire.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_CommsEndpoint")]
    public class CommsEndpoint
    {

        [ProtoMember(1, IsRequired = false, Name = @"reach")]
        public Reach Reach { get; set; }

        [ProtoMember(2, IsRequired = false, Name = @"label")]
        public string Label { get; set; }

        [ProtoMember(3, IsRequired = false, Name = @"uris")]
        public List<string> Uris { get; set; }
    }
}
