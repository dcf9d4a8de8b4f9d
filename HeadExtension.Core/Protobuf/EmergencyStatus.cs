/*
 * protobuf-net contract of three optional flags: in emergency, auto voice cycling, and preset
 * emergency supported; fields absent from a message read as false.
 */
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    [ProtoContract(Name = @"pb_EmergencyStatus")]
    public class EmergencyStatus
    {

        [ProtoMember(1, IsRequired = false, Name = @"is_in_emergency")]
        public bool IsInEmergency { get; set; }

        [ProtoMember(2, IsRequired = false, Name = @"is_auto_voice_cycling")]
        public bool IsAutoVoiceCycling { get; set; }

        [ProtoMember(3, IsRequired = false, Name = @"is_preset_emergency_supported")]
        public bool IsPresetEmergencySupported { get; set; }
    }
}
