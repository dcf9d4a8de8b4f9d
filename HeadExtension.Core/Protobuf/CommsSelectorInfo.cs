/*
 * protobuf-net contract for a selector's label, count and index that also implements
 * ICommsSelectorInfo, so a decoded message can be handed out as that interface directly.
 */
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_CommsSelectorInfo")]
    public class CommsSelectorInfo : Services.ICommsSelectorInfo
    {
        [ProtoMember(1, IsRequired = false, Name = @"label")]
        public string Label { get; set; }

        [ProtoMember(2, IsRequired = false, Name = @"selector_count")]
        public uint SelectorCount { get; set; }

        [ProtoMember(3, IsRequired = false, Name = @"selector_index")]
        public uint SelectorIndex { get; set; }
    }
}
