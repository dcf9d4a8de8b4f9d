/*
 * Declares the push-to-talk session: events announce connection, group, zone, call-state and
 * talker changes and incoming individual calls, and the properties hold the current values. The
 * Task methods carry the user's actions. RemoteAppInjection registers a single PttOverRtp
 * singleton for it, built over the radio command service, RTP audio, preferences, groups,
 * messenger, emergency and radio-address services, and hands that one object to every view model.
 */
using System;
using System.Threading.Tasks;
using HeadExtension.Core.Models;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The push-to-talk session with the radio: call state, current group or individual, and the
    /// press, release and call actions.
    /// </summary>
    public interface IPttOverRtp
    {
        event EventHandler Connected;
        event EventHandler Disconnected;
        event EventHandler GroupChanged;
        event EventHandler ZoneChanged;
        event EventHandler CallStateChanged;
        event EventHandler TalkerChanged;
        event EventHandler<IncomingCallEventArgs> IncomingCall;

        CallState CallState { get; }
        GroupItemModel CurrentGroup { get; }
        IndividualItemModel CurrentIndividual { get; }
        string CurrentZoneId { get; }
        string CurrentRadioId { get; }
        string Talker { get; }
        DateTime CallStartTime { get; }
        bool IndivdualCallInProgress { get; }
        bool EmergencyCallInProgress { get; }

        bool IsConnected();
        bool IsInCall(CallState state);
        Task<bool> SetCurrentGroup(string zoneId, int groupId);
        Task EndCall();
        Task PttDown();
        Task PttUp();
        Task AcceptIndividualCall();
        Task RejectIndividualCall();
    }
}
