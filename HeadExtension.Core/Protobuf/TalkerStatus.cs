/*
 * protobuf-net contract for the current talker: identity endpoint, emergency flag and receive and
 * transmit audio availability.
 */
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_TalkerStatus")]
    public class TalkerStatus
    {

        [ProtoMember(1, IsRequired = false, Name = @"identity")]
        public CommsEndpoint Identity { get; set; }

        [ProtoMember(2, IsRequired = false, Name = @"is_in_emergency")]
        public bool IsInEmergency { get; set; }

        [ProtoMember(3, IsRequired = false, Name = @"is_rx_audio_available")]
        public bool IsRxAudioAvailable { get; set; }

        /// <summary>
        /// Nullable, unlike the other flags, so a message that omits it stays distinct from one
        /// sending false.
        /// </summary>
        [ProtoMember(4, IsRequired = false, Name = @"is_tx_audio_available")]
        public bool? IsTxAudioAvailable { get; set; }
    }
}
