/*
 * protobuf-net contract with a name and a connection count, fields 1 and 2.
 */
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_HxInfo")]
    public class HxInfo
    {

        [ProtoMember(1, IsRequired = false, Name = @"name")]
        public string Name { get; set; }

        [ProtoMember(2, IsRequired = false, Name = @"connections")]
        public uint Connections { get; set; }
    }
}
