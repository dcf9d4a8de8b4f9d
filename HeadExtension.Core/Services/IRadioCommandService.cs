/*
 * Declares the command channel to the radio. RemoteAppInjection registers one CoapService
 * singleton for it, built with ProtobufConvert and the messenger, and shares it with PttOverRtp,
 * GroupsProvider, EndpointsAdder, EmergencyService and RtpAudio. Several notifications carry
 * payloads: Invite and Receiving wrap CallMessages, RtpPort carries an int and
 * TxAudioAvailableChanged a bool.
 */
using System;
using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The command link to the radio: registration, call and talk control, group selection and
    /// the radio's notifications.
    /// </summary>
    public interface IRadioCommandService
    {
        event EventHandler CallEnded;
        event EventHandler Connected;
        event EventHandler Disconnected;
        event EventHandler<EventArgs<CallMessages.Invite>> Invite;
        event EventHandler<EventArgs<CallMessages.Talker>> Receiving;
        event EventHandler ReceivingFinished;
        event EventHandler<EventArgs<int>> RtpPort;
        event EventHandler EmergencyCallStarted;
        event EventHandler EmergencyCallEnded;
        event EventHandler EmergencySupportChanged;
        event EventHandler CurrentZoneChanged;
        event EventHandler CurrentGroupChanged;
        event EventHandler TalkIntentStatusChanged;
        event EventHandler<bool> TxAudioAvailableChanged;

        bool EmergencySupported { get; }
        string CurrentRadioId { get; }
        string CurrentZoneId { get; }
        int CurrentGroupIndex { get; }
        TalkIntentStatus TalkIntentStatus { get; }

        /// <summary>
        /// The address of the radio the service connects to; the RTP audio is sent there.
        /// </summary>
        string UnifyVehicleAddress { get; }

        Task<bool> ActivateEmergency();
        Task Connect(string dstAddress, int dstPort, int localPort, string deviceName);
        Task Stop();
        Task<bool> Send(CallMessages.Message message);
        Task AnswerCall();
        Task RejectCall();
        Task<bool> SelectGroup(string zoneId, int index);
        (ICommsSelectorInfo CurrentCommsSelectorInfo, string CurrentZoneId) GetCurrentCommsSelectorInfo();
        /// <summary>
        /// Takes the same ICommsSelectorInfo type that GetCurrentCommsSelectorInfo returns, plus a
        /// batch time in milliseconds, and yields the Endpoints together with an index.
        /// </summary>
        Task<(Endpoints Group, int Index)> GetEndpointsBatched(string currentCommsSelector, int currentCommsIndex,
            int batchTimeMilliseconds, ICommsSelectorInfo currentCommsSelectorInfo);
    }
}
