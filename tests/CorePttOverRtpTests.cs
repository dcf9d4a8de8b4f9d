/*
 * Drives PttOverRtp through FakeRadio, FakeRtpAudio and FakeMessenger and checks its call states.
 * The tests cover pressing PTT from idle or inside a call, and the floor being granted or denied
 * through TalkIntentStatus. They also cover release while a start is still pending, group and
 * individual invites, remote talkers, disconnect and reconnect, ending calls, and group selection.
 * Errors are read back from the ErrorMessage objects the service sent. One test also runs
 * GroupsViewModel against the same radio events.
 */
using System.Linq;
using System.Threading.Tasks;
using HeadExtension.Core;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Models;
using HeadExtension.Core.Services;
using HeadExtension.Core.Services.CallMessages;
using HeadExtension.Core.ViewModels;
using Xunit;

namespace HeadExtension.Tests
{
    public class CorePttOverRtpTests
    {
        private readonly FakeRadio _radio = new();
        private readonly FakeRtpAudio _audio = new();
        private readonly FakeMessenger _messenger = new();
        private readonly FakeGroupsProvider _groups = new();
        private readonly FakeEmergencyService _emergency = new();
        private readonly PttOverRtp _ptt;

        public CorePttOverRtpTests()
        {
            _ptt = new PttOverRtp(_radio, _audio, new FakePreferences(), Serilog.Core.Logger.None, _groups,
                _messenger, _emergency, new FakeRadioAddressService());
            // The messenger delivers this synchronously to whatever subscribed during
            // construction, and Connected is raised next, so each test begins connected and in
            // Idle.
            _messenger.Send(new AppStateChangeMessage(this, true));
            _radio.RaiseConnected();
        }

        /// <summary>
        /// OriginatedLocally tells the service whether this group invite answers the device's own
        /// talk request or is a call coming from elsewhere.
        /// </summary>
        private static Invite GroupInvite(bool originatedLocally, string label = "Alpha", params string[] uris) => new Invite
        {
            DestinationAddress = new Address(label, uris, IdentType.Group),
            SourceAddress = new Address("Bob", new[] { "sip:bob" }, IdentType.Individual),
            OriginatedLocally = originatedLocally
        };

        /// <summary>
        /// A remote group invite, which moves the service into InCallIdle, as the group invite test
        /// asserts.
        /// </summary>
        private void EnterGroupCall() => _radio.RaiseInvite(GroupInvite(false));

        [Fact]
        public async Task PressFromIdleStartsCallGetsFloorAndReleaseEndsTalk()
        {
            await _ptt.PttDown();

            // Exactly one message is sent, a Talk start. The fake bumps its SSRC on Unmute, from
            // 100 to 101, so a match here shows the identifier was read after audio was unmuted.
            var start = Assert.IsType<Talk>(_radio.SentMessages.Single());
            Assert.Equal(TalkType.Start, start.TalkType);
            Assert.Equal(_audio.SsrcIdentifier, start.SsrcIdentifier);
            Assert.False(_audio.Muted);
            Assert.Equal(CallState.StartingCall, _ptt.CallState);

            // The radio echoes the device's own invite, and the service then waits for the floor.
            _radio.RaiseInvite(GroupInvite(true));
            Assert.Equal(CallState.InCallWaitingForGoAhead, _ptt.CallState);

            _radio.RaiseTalkIntentStatus(TalkIntentStatus.Active);
            Assert.Equal(CallState.InCallTransmitting, _ptt.CallState);

            // Release sends a Talk end and mutes, but the call itself stays open until the radio
            // reports CallEnded.
            await _ptt.PttUp();

            var end = Assert.IsType<Talk>(_radio.SentMessages.Last());
            Assert.Equal(TalkType.End, end.TalkType);
            Assert.True(_audio.Muted);
            Assert.Equal(CallState.InCallIdle, _ptt.CallState);

            _radio.RaiseCallEnded();
            Assert.Equal(CallState.Idle, _ptt.CallState);
        }

        [Fact]
        public async Task ReleaseWhileTalkStartIsPendingSendsEndAfterwardsAndReturnsToIdle()
        {
            var startReply = new TaskCompletionSource<bool>();
            // Only the Talk start is held open, so PttUp runs while PttDown is still awaiting its
            // reply.
            _radio.OnSend = m => ((Talk)m).TalkType == TalkType.Start ? startReply.Task : Task.FromResult(true);

            var down = _ptt.PttDown();
            await _ptt.PttUp();
            // Nothing beyond the start has been sent yet, although audio is already muted; the end
            // has to wait for the start's reply.
            Assert.Single(_radio.SentMessages);
            Assert.True(_audio.Muted);

            startReply.SetResult(true);
            await down;

            Assert.Equal(new[] { TalkType.Start, TalkType.End }, _radio.SentMessages.Cast<Talk>().Select(t => t.TalkType));
            // Idle rather than InCallIdle, because no invite ever arrived for the call.
            Assert.Equal(CallState.Idle, _ptt.CallState);
        }

        [Theory]
        [InlineData(false, CallState.Idle)]
        [InlineData(true, CallState.InCallIdle)]
        public async Task FailedTalkStartReportsAndReturnsToPreviousState(bool inCall, CallState expected)
        {
            if (inCall) EnterGroupCall();
            // Every send reports failure, including the Talk start.
            _radio.OnSend = _ => Task.FromResult(false);

            await _ptt.PttDown();

            // The state falls back to the one held before the press: Idle outside a call,
            // InCallIdle inside one.
            Assert.Equal(expected, _ptt.CallState);
            Assert.Equal("Failed to Start Call", _messenger.Errors.Single());
        }

        [Theory]
        [InlineData(false, CallState.Idle, "Failed to Start Call")]
        [InlineData(true, CallState.InCallIdle, "Floor Denied")]
        public async Task InhibitedTalkWhilePressedMutesAndReports(bool inCall, CallState expected, string error)
        {
            if (inCall) EnterGroupCall();
            await _ptt.PttDown();
            Assert.Equal(inCall ? CallState.InCallWaitingForGoAhead : CallState.StartingCall, _ptt.CallState);

            // Inhibited while pressed: outside a call this counts as the call failing to start,
            // inside a call as a denied floor.
            _radio.RaiseTalkIntentStatus(TalkIntentStatus.Inhibited);

            Assert.Equal(expected, _ptt.CallState);
            Assert.True(_audio.Muted);
            Assert.Equal(error, _messenger.Errors.Single());
        }

        [Theory]
        [InlineData(true, 7, "Known")]
        [InlineData(false, -1, "Alpha")]
        public void IncomingGroupInviteAnnouncesTheGroupAndJoinsTheCall(bool known, int expectedId, string expectedName)
        {
            if (known)
            {
                // This group sits in the current zone and shares the invite's "sip:g7" identity,
                // so its id and name are expected. Without it the invite's own label is used and
                // the id is -1.
                _groups.Groups.Add(new GroupItemModel { GroupId = 7, ZoneId = _radio.CurrentZoneId, Name = "Known", Identities = new[] { "sip:g7" } });
            }
            IncomingCallEventArgs incoming = null;
            _ptt.IncomingCall += (_, e) => incoming = e;

            _radio.RaiseInvite(GroupInvite(false, "Alpha", "sip:g7"));

            Assert.Equal(IdentType.Group, incoming.IdentType);
            Assert.Equal(expectedName, incoming.Name);
            Assert.Equal(expectedId, _ptt.CurrentGroup.GroupId);
            Assert.Equal(CallState.InCallIdle, _ptt.CallState);
        }

        [Fact]
        public async Task IndividualInviteThatNeedsAnsweringWaitsForAcceptance()
        {
            IncomingCallEventArgs incoming = null;
            _ptt.IncomingCall += (_, e) => incoming = e;

            // NeedsAccepting holds the service in IncomingNeedsAnswering until
            // AcceptIndividualCall answers through the radio.
            _radio.RaiseInvite(new Invite
            {
                DestinationAddress = new Address("Me", new[] { "sip:me" }, IdentType.Individual),
                SourceAddress = new Address("Bob", new[] { "sip:bob" }, IdentType.Individual),
                NeedsAccepting = true
            });

            Assert.Equal(CallState.IncomingNeedsAnswering, _ptt.CallState);
            Assert.Equal(IdentType.Individual, incoming.IdentType);
            Assert.Equal("Bob", incoming.Name);
            Assert.Equal("Bob", _ptt.CurrentIndividual.Name);

            await _ptt.AcceptIndividualCall();

            Assert.Equal(1, _radio.Answered);
            Assert.Equal(CallState.InCallIdle, _ptt.CallState);
            // The property name is used as the service spells it.
            Assert.True(_ptt.IndivdualCallInProgress);
        }

        [Fact]
        public void IndividualCallPlacedHereOpensTheCallViewWithTheCalledParty()
        {
            // For a call placed from this device, the other party is the destination address,
            // Carol, not the source.
            _radio.RaiseInvite(new Invite
            {
                DestinationAddress = new Address("Carol", new[] { "sip:carol" }, IdentType.Individual),
                SourceAddress = new Address("Me", new[] { "sip:me" }, IdentType.Individual),
                OriginatedLocally = true
            });

            Assert.Equal(CallState.InCallIdle, _ptt.CallState);
            Assert.Equal("Carol", _ptt.CurrentIndividual.Name);
            Assert.Single(_messenger.Sent.OfType<IndividualCallStartMessage>());
        }

        [Fact]
        public void RowsReplacedByAZoneChangeNoLongerFollowTheCurrentGroup()
        {
            _groups.Groups.Add(new GroupItemModel { GroupId = 7, ZoneId = _radio.CurrentZoneId, RadioId = _radio.CurrentRadioId, Name = "G7" });
            // The final constructor argument is passed as null.
            var list = new GroupsViewModel(_groups, _ptt, Serilog.Core.Logger.None, new FakeColors(), null);
            // The row instance is kept from before the zone change, to check later that it is no
            // longer updated.
            var replaced = list.Groups.First();

            _radio.RaiseCurrentZoneChanged();
            _radio.CurrentGroupIndex = 7;
            _radio.RaiseCurrentGroupChanged();

            // The zone change rebuilds the rows, and only the new row follows the group change to
            // 7.
            Assert.True(list.Groups.First().ItemSelected);
            Assert.NotSame(replaced, list.Groups.First());
            Assert.False(replaced.ItemSelected);
        }

        [Fact]
        public void RemoteTalkerIsReceivedUntilFinished()
        {
            EnterGroupCall();

            _radio.RaiseReceiving("Dave");
            Assert.Equal(CallState.InCallReceiving, _ptt.CallState);
            Assert.Equal("Dave", _ptt.Talker);

            _radio.RaiseReceivingFinished();
            Assert.Equal(CallState.InCallIdle, _ptt.CallState);
            // When reception finishes, the talker is cleared to an empty string, not null.
            Assert.Equal("", _ptt.Talker);
        }

        [Fact]
        public async Task DisconnectEndsTheCallAndRadioEventsAreIgnoredUntilConnected()
        {
            EnterGroupCall();
            await _ptt.PttDown();

            // A disconnect during a pressed talk ends the call, mutes audio and marks the service
            // as not connected.
            _radio.RaiseDisconnected();

            Assert.Equal(CallState.NotConnected, _ptt.CallState);
            Assert.True(_audio.Muted);
            Assert.False(_ptt.IsConnected());

            // While disconnected, invites and receiving events must leave the state at
            // NotConnected.
            EnterGroupCall();
            _radio.RaiseReceiving("Dave");
            Assert.Equal(CallState.NotConnected, _ptt.CallState);

            _radio.RaiseConnected();
            // Idle rather than InCallIdle, because the invite raised while disconnected was
            // ignored.
            Assert.Equal(CallState.Idle, _ptt.CallState);
        }

        /// <summary>
        /// The rows cover no call, which sends no Bye and reports no error; a Bye that succeeds;
        /// and a Bye that fails, which must be reported.
        /// </summary>
        [Theory]
        [InlineData(false, true, 0, null)]
        [InlineData(true, true, 1, null)]
        [InlineData(true, false, 1, "Failed to end call")]
        public async Task EndCallSendsByeOnlyInACall(bool inCall, bool byeSucceeds, int byes, string error)
        {
            if (inCall) EnterGroupCall();
            _radio.OnSend = _ => Task.FromResult(byeSucceeds);

            await _ptt.EndCall();

            Assert.Equal(byes, _radio.SentMessages.OfType<Bye>().Count());
            // SingleOrDefault yields null when no error was sent, which matches the null rows.
            Assert.Equal(error, _messenger.Errors.SingleOrDefault());
        }

        [Fact]
        public async Task SetCurrentGroupWaitsForTheRadioToReportTheNewGroup()
        {
            _groups.Groups.Add(new GroupItemModel { GroupId = 3, ZoneId = _radio.CurrentZoneId, Name = "Bravo" });
            // The hook returns true at once and changes the index on the thread pool. The reported
            // group can therefore arrive after SelectGroup returns, and Bravo is current after the
            // await only if SetCurrentGroup waits for CurrentGroupChanged.
            _radio.OnSelectGroup = (zone, index) =>
            {
                _ = Task.Run(() =>
                {
                    _radio.CurrentGroupIndex = index;
                    _radio.RaiseCurrentGroupChanged();
                });
                return Task.FromResult(true);
            };

            Assert.True(await _ptt.SetCurrentGroup(_radio.CurrentZoneId, 3));
            Assert.Equal("Bravo", _ptt.CurrentGroup.Name);
        }

        [Fact]
        public async Task SetCurrentGroupThatTheRadioRefusesNamesTheGroupInTheError()
        {
            _groups.Groups.Add(new GroupItemModel { GroupId = 3, ZoneId = _radio.CurrentZoneId, Name = "Bravo" });
            _radio.OnSelectGroup = (_, _) => Task.FromResult(false);

            Assert.False(await _ptt.SetCurrentGroup(_radio.CurrentZoneId, 3));
            // The error uses the group's Name as found through the groups provider for index 3.
            Assert.Equal("Failed to change to Bravo", _messenger.Errors.Single());
        }
    }
}
