using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HeadExtension.Core;
using HeadExtension.Core.Models;
using HeadExtension.Core.Rtp;
using HeadExtension.Core.Services;
using HeadExtension.Core.Services.CallMessages;
using HeadExtension.Core.Services.Storage;

namespace HeadExtension.Tests
{
    // Hand-written fakes for the core tests: each records what it is asked and raises on demand.

    public class FakeMessenger : IMessenger
    {
        /// <summary>
        /// Each subscription keeps the exact message type. Send matches it by equality with
        /// typeof(TMessage), so Send&lt;ErrorMessage&gt; reaches only Subscribe&lt;ErrorMessage&gt;
        /// handlers and not handlers for a base type.
        /// </summary>
        private readonly List<(object Subscriber, Type Type, Action<object> Action)> _subscriptions = new();
        public List<object> Sent { get; } = new();

        public void Send<TMessage>(TMessage message)
        {
            // Every message is recorded, in order, even when nobody subscribes; Errors and the
            // tests read from this list.
            Sent.Add(message);
            // Delivery runs synchronously on the caller's thread. The ToList snapshot lets a
            // handler subscribe or unsubscribe during delivery without invalidating the
            // enumeration.
            foreach (var s in _subscriptions.Where(s => s.Type == typeof(TMessage)).ToList())
            {
                s.Action(message);
            }
        }

        /// <summary>
        /// The typed action is wrapped in an object action that casts back, so subscriptions of all
        /// types fit one list.
        /// </summary>
        public void Subscribe<TMessage>(object subscriber, Action<TMessage> deliveryAction) where TMessage : class
            => _subscriptions.Add((subscriber, typeof(TMessage), m => deliveryAction((TMessage)m)));

        /// <summary>
        /// Removes every subscription of that subscriber for that type, so repeated Subscribe calls
        /// are all undone. Subscriber comparison is by reference.
        /// </summary>
        public void Unsubscribe<TMessage>(object subscriber) where TMessage : class
            => _subscriptions.RemoveAll(s => s.Subscriber == subscriber && s.Type == typeof(TMessage));

        /// <summary>
        /// OfType also picks up subclasses of ErrorMessage, in the order they were sent.
        /// </summary>
        public IEnumerable<string> Errors => Sent.OfType<ErrorMessage>().Select(e => e.Message);
    }

    public class FakeRadio : IRadioCommandService
    {
        /// <summary>
        /// Events without a matching Raise method below are only declared to satisfy the interface;
        /// nothing in this class fires them.
        /// </summary>
        public event EventHandler CallEnded;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<EventArgs<Invite>> Invite;
        public event EventHandler<EventArgs<Talker>> Receiving;
        public event EventHandler ReceivingFinished;
        public event EventHandler<EventArgs<int>> RtpPort;
        public event EventHandler RadioBusy;
        public event EventHandler EmergencyCallStarted;
        public event EventHandler EmergencyCallEnded;
        public event EventHandler EmergencySupportChanged;
        public event EventHandler CurrentZoneChanged;
        public event EventHandler CurrentGroupChanged;
        public event EventHandler TalkIntentStatusChanged;
        public event EventHandler<bool> TxAudioAvailableChanged;

        public bool EmergencySupported { get; set; }
        public string CurrentRadioId { get; set; } = "radio";
        public string CurrentZoneId { get; set; } = "/comms/v0/selectors/1";
        public int CurrentGroupIndex { get; set; }
        public TalkIntentStatus TalkIntentStatus { get; set; }
        public string UnifyVehicleAddress => "127.0.0.1";

        public List<Message> SentMessages { get; } = new();
        /// <summary>
        /// Defaults to success. Tests replace it to make every send fail, or to return an
        /// unfinished TaskCompletionSource task that holds one send open.
        /// </summary>
        public Func<Message, Task<bool>> OnSend { get; set; } = _ => Task.FromResult(true);
        public Func<string, int, Task<bool>> OnSelectGroup { get; set; } = (_, _) => Task.FromResult(true);
        public int Answered { get; private set; }
        public ICommsSelectorInfo SelectorInfo { get; set; }
        /// <summary>
        /// Has no default, so GetEndpointsBatched throws NullReferenceException unless the test has
        /// set this hook first.
        /// </summary>
        public Func<string, int, Task<(Endpoints Group, int Index)>> OnGetEndpointsBatched { get; set; }
        public List<int> BatchStarts { get; } = new();

        public Task<bool> ActivateEmergency() => Task.FromResult(true);
        public Task Connect(string dstAddress, int dstPort, int localPort, string deviceName) => Task.CompletedTask;
        public Task Stop() => Task.CompletedTask;

        /// <summary>
        /// The message is recorded before the hook runs, so failed and still-pending sends appear
        /// in SentMessages too.
        /// </summary>
        public Task<bool> Send(Message message)
        {
            SentMessages.Add(message);
            return OnSend(message);
        }

        public Task AnswerCall()
        {
            Answered++;
            return Task.CompletedTask;
        }

        public Task RejectCall() => Task.CompletedTask;
        /// <summary>
        /// Does not touch CurrentGroupIndex; a hook that wants the radio to report the new group
        /// has to set it and raise CurrentGroupChanged itself.
        /// </summary>
        public Task<bool> SelectGroup(string zoneId, int index) => OnSelectGroup(zoneId, index);

        public (ICommsSelectorInfo CurrentCommsSelectorInfo, string CurrentZoneId) GetCurrentCommsSelectorInfo()
            => (SelectorInfo, CurrentZoneId);

        /// <summary>
        /// The batch time and selector info are ignored. Only the start index is recorded, and the
        /// result comes from the test's hook.
        /// </summary>
        public Task<(Endpoints Group, int Index)> GetEndpointsBatched(string currentCommsSelector, int currentCommsIndex,
            int batchTimeMilliseconds, ICommsSelectorInfo currentCommsSelectorInfo)
        {
            BatchStarts.Add(currentCommsIndex);
            return OnGetEndpointsBatched(currentCommsSelector, currentCommsIndex);
        }

        /// <summary>
        /// Each Raise method fires its event synchronously on the caller's thread with this radio
        /// as sender, and does nothing when there are no handlers.
        /// </summary>
        public void RaiseConnected() => Connected?.Invoke(this, EventArgs.Empty);
        public void RaiseDisconnected() => Disconnected?.Invoke(this, EventArgs.Empty);
        public void RaiseCallEnded() => CallEnded?.Invoke(this, EventArgs.Empty);
        public void RaiseInvite(Invite invite) => Invite?.Invoke(this, new EventArgs<Invite>(invite));
        public void RaiseReceiving(string name) => Receiving?.Invoke(this, new EventArgs<Talker>(new Talker(name)));
        public void RaiseReceivingFinished() => ReceivingFinished?.Invoke(this, EventArgs.Empty);
        public void RaiseCurrentZoneChanged() => CurrentZoneChanged?.Invoke(this, EventArgs.Empty);
        public void RaiseCurrentGroupChanged() => CurrentGroupChanged?.Invoke(this, EventArgs.Empty);
        public void RaiseEmergencyCallStarted() => EmergencyCallStarted?.Invoke(this, EventArgs.Empty);
        public void RaiseEmergencyCallEnded() => EmergencyCallEnded?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// The status is stored before the event fires, so handlers that read TalkIntentStatus see
        /// the new value.
        /// </summary>
        public void RaiseTalkIntentStatus(TalkIntentStatus status)
        {
            TalkIntentStatus = status;
            TalkIntentStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class FakeRtpAudio : IRtpAudio
    {
        /// <summary>
        /// Each Unmute bumps the SSRC, so each transmission gets a new identifier: the first Unmute
        /// gives 101, the second 102.
        /// </summary>
        private uint _ssrc = 100;
        /// <summary>
        /// Audio starts muted, so Unmute is the first visible change when a call starts.
        /// </summary>
        public bool Muted { get; private set; } = true;
        public int Starts { get; private set; }
        /// <summary>
        /// The port value is discarded.
        /// </summary>
        public int RemotePort { set { } }
        public uint SsrcIdentifier => _ssrc;

        public Task Start()
        {
            Starts++;
            return Task.CompletedTask;
        }

        public void Stop() { }
        public void Mute() => Muted = true;

        public void Unmute()
        {
            Muted = false;
            _ssrc++;
        }

        public string GetLocalPort() => "40000";
    }

    public class FakeGroupsProvider : IGroupsProvider
    {
        public event EventHandler<GroupEventArgs> GroupChanged;
        public event EventHandler<EventArgs<IEnumerable<GroupItemModel>>> ZoneWorkgroupsSupplementEvent;
        public event EventHandler CurrentGroupSynced;

        public List<GroupItemModel> Groups { get; } = new();

        public List<GroupItemModel> GetGroups(string zoneId, string radioId) => Groups;

        /// <summary>
        /// radioId is not used; the first group that Matches the zone and workgroup wins.
        /// </summary>
        public GroupItemModel GetGroup(int workgroupId, string zoneId, string radioId)
            => Groups.FirstOrDefault(g => g.Matches(zoneId, workgroupId));

        /// <summary>
        /// radioId is not used. The first group in the zone that shares at least one identity with
        /// the given list is returned, or null when none does.
        /// </summary>
        public GroupItemModel GetGroup(string zoneId, string radioId, IEnumerable<string> identities)
            => Groups.FirstOrDefault(g => g.ZoneId == zoneId && g.Identities.Intersect(identities).Any());

        public void UpdateFavouriteState(string name) { }
    }

    public class FakeEmergencyService : IEmergencyService
    {
        public event EventHandler EmergencyCallStarted;
        public event EventHandler EmergencyCallEnded;
        public event EventHandler EmergencySupportChanged;
        public event EventHandler EmergencyCallDurationChanged;

        public bool EmergencySupported => true;
        /// <summary>
        /// Settable, so a test can put the PTT service into emergency mode directly; support and
        /// duration stay fixed.
        /// </summary>
        public bool EmergencyMode { get; set; }
        public TimeSpan EmergencyDuration => TimeSpan.Zero;
        public Task<bool> ActivateEmergency() => Task.FromResult(true);
    }

    public class FakeRadioAddressService : IRadioAddressService
    {
        public string RadioAddress => "127.0.0.1";
        public event EventHandler RadioAddressChanged;
    }

    public class FakePreferences : IEditablePreferences
    {
        public string DeviceName { get; set; } = "test device";
        public int InactivityTimeout { get; set; } = 30;
        public string RadioIPAddress { get; set; } = "127.0.0.1";
        public bool UseSpeakerphone { get; set; }
        public bool UseGatewayIPAddress { get; set; }
        public bool BackgroundOperationEnabled { get; set; } = true;
        public bool SilentMode { get; set; }
        /// <summary>
        /// Declared for the interface only; changing a property here raises nothing.
        /// </summary>
        public event EventHandler PreferencesChanged;
    }

    public class FakeColors : IColorsService
    {
        public System.Drawing.Color LightGrey => System.Drawing.Color.LightGray;
        public System.Drawing.Color DarkGrey => System.Drawing.Color.DarkGray;
        public System.Drawing.Color LightBlue => System.Drawing.Color.LightBlue;
        public System.Drawing.Color DarkBlue => System.Drawing.Color.DarkBlue;
        public System.Drawing.Color LightRed => System.Drawing.Color.Pink;
        public System.Drawing.Color DarkRed => System.Drawing.Color.DarkRed;
        public System.Drawing.Color LightGreen => System.Drawing.Color.LightGreen;
        public System.Drawing.Color DarkGreen => System.Drawing.Color.DarkGreen;
    }

    public class FakeDateTimeService : IDateTimeService
    {
        /// <summary>
        /// A fixed starting instant; tests move time forward by assigning a new value.
        /// </summary>
        public DateTime UtcNow { get; set; } = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Each Delay waits until the test calls Tick, so the emergency timer advances one step at a time.
    /// </summary>
    public class FakeDelayService : IDelayService
    {
        private TaskCompletionSource<bool> _pending;

        /// <summary>
        /// The milliseconds are ignored. Each call replaces _pending, so the task from an earlier
        /// Delay that was never ticked stays incomplete for good.
        /// </summary>
        public Task Delay(int milliseconds)
        {
            _pending = new TaskCompletionSource<bool>();
            return _pending.Task;
        }

        /// <summary>
        /// Must follow a Delay that has not been ticked yet. Before any Delay, _pending is null. A
        /// second Tick on the same source throws InvalidOperationException from SetResult.
        /// </summary>
        public void Tick() => _pending.SetResult(true);
    }

    public class FakeCommsSelectorInfo : ICommsSelectorInfo
    {
        public string Label { get; set; } = "Zone";
        public uint SelectorCount { get; set; }
    }

    /// <summary>
    /// Opens real SQLite files in a temporary folder that is deleted on Dispose.
    /// </summary>
    public sealed class TempSqliteConnectionFactory : ISqliteConnectionFactory, IDisposable
    {
        /// <summary>
        /// The Guid in "N" format is 32 hex digits without hyphens, so each factory instance gets
        /// its own folder and tests do not share databases.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));

        public TempSqliteConnectionFactory() => Directory.CreateDirectory(Folder);

        /// <summary>
        /// The database name is resolved inside the temp folder; by Path.Combine's rules an
        /// absolute databasePath would be used as it is instead.
        /// </summary>
        public SQLite.SQLiteConnection GetConnection(string databasePath)
            => new SQLite.SQLiteConnection(Path.Combine(Folder, databasePath));

        public void Dispose()
        {
            // Recursive delete removes every database file the tests created under this folder.
            Directory.Delete(Folder, true);
        }
    }
}

namespace HeadExtension.Tests
{
    public class FakePlatform : IPlatform
    {
        public bool IsReflectionEmitSupported => true;
        public bool SupportsUseDefaultGateway => false;
        public string BaseResourceURL => "";
    }

    /// <summary>
    /// A thread that runs posted callbacks in order, as the app's UI thread does; CoapService's
    /// observers need such a context.
    /// </summary>
    public sealed class PumpSynchronizationContext : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// A default BlockingCollection is backed by a ConcurrentQueue, so callbacks run in the
        /// order they were posted.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new();

        public PumpSynchronizationContext()
        {
            // The pump thread installs this context as its own, so awaits inside posted callbacks
            // resume back on the same thread. GetConsumingEnumerable blocks until an item arrives
            // or adding is completed.
            var thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var (callback, state) in _queue.GetConsumingEnumerable())
                {
                    // An exception from a callback is stored instead of ending the loop. Only
                    // exceptions thrown synchronously reach Errors; a Task returned through Run is
                    // discarded, so later failures inside it are not collected.
                    try { callback(state); } catch (Exception e) { Errors.Add(e); }
                }
            }) { IsBackground = true };
            thread.Start();
        }

        public System.Collections.Concurrent.ConcurrentBag<Exception> Errors { get; } = new();

        public override void Post(SendOrPostCallback d, object state)
        {
            // After CompleteAdding, Add throws InvalidOperationException; swallowing it means
            // posts made after Dispose are dropped.
            try { _queue.Add((d, state)); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Starts the work on the pump thread with this context current, rather than on the test's
        /// thread.
        /// </summary>
        public void Run(Func<Task> work) => Post(_ => work(), null);

        /// <summary>
        /// Lets the loop drain the callbacks already queued and then end, which ends the thread.
        /// </summary>
        public void Dispose() => _queue.CompleteAdding();
    }
}
