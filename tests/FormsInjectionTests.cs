/*
 * Builds the Forms App with the platform registrations supplied by the test, then checks that the
 * injection container resolves every registered type. It also checks which types come back as one
 * shared instance and which come back new on each call. Device.PlatformServices, Device.Info and
 * an ISystemResourcesProvider are set before App is built, so Xamarin.Forms can create pages with
 * no device present. A theory builds InjectionBuilder on its own with faulty registrations and
 * checks the error messages. The nested classes implement the platform interfaces with members
 * that do nothing, return fixed values or throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HeadExtension.Core;
using HeadExtension.Core.Rtp;
using HeadExtension.Core.Services;
using RemoteApp.Forms;
using RemoteApp.Forms.Services;
using RemoteApp.Forms.Views;
using Serilog;
using Serilog.Core;
using SkiaSharp;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using IPlatform = HeadExtension.Core.Services.IPlatform;

namespace HeadExtension.Tests
{
    // Injection.Current, Application.Current and Device.PlatformServices are process-wide: tests that set them share this collection.
    [CollectionDefinition("Forms", DisableParallelization = true)]
    public class FormsCollection
    {
    }

    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so each test gets its
    /// own database folder, which is removed in Dispose.
    /// </summary>
    [Collection("Forms")]
    public class FormsInjectionTests : IDisposable
    {
        /// <summary>
        /// A new GUID in the name keeps runs from sharing a folder; TempFolderSqlite puts every
        /// database the app opens under it.
        /// </summary>
        private readonly string _databaseFolder =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "forms-injection-" + Guid.NewGuid())).FullName;

        public void Dispose() => Directory.Delete(_databaseFolder, true);

        [Fact]
        public void App_builds_and_every_registered_type_resolves()
        {
            // All three must be in place before the App constructor runs, because that constructor
            // builds MainPage and its pages.
            Device.PlatformServices = new PlatformServices();
            Device.Info = new ScreenInfo();
            // Application asks DependencyService for this provider to fill its system resources;
            // SystemResources returns an empty dictionary.
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();

            // The platform registers what AndroidInjection registers, asking for the same shared types it asks for.
            var app = new App(builder => builder
                .RegisterSingleton(i => { i.Get<ILogService>(); return new LoggerConfiguration().CreateLogger(); })
                .RegisterSingleton<IPlatform>(i => new StandInPlatform())
                .RegisterSingleton<IAudioRecorder>(i => new SilentRecorder(i.Get<RtpAudioSettings>(), i.Get<Logger>()))
                .RegisterSingleton<IAudioPlayer>(i => new MutePlayer(i.Get<IEditablePreferences>(), i.Get<RtpAudioSettings>()))
                .RegisterSingleton<IWifiService>(i => new NoWifi(i.Get<IMessenger>()))
                .RegisterSingleton<IImageService>(i => new NoImages())
                .RegisterSingleton<ISqliteConnectionFactory>(i => new TempFolderSqlite(_databaseFolder))
                .RegisterSingleton<IGainControl>(i => new AutomaticGainControl()));

            Assert.IsType<MainPage>(app.MainPage);

            // App left its built container in the static Injection.Current, so the test reads it
            // from there.
            var injection = Injection.Current;
            // Get is generic and the types are known only at run time, so it is called through
            // reflection.
            var get = typeof(Injection).GetMethod(nameof(Injection.Get));
            foreach (var type in injection.RegisteredTypes.ToList())
            {
                // This is the same as injection.Get<type>(); an exception from a factory arrives
                // wrapped in a TargetInvocationException.
                var instance = get.MakeGenericMethod(type).Invoke(injection, null);
                Assert.True(instance != null, $"{type} resolved to null");
                // A registration can resolve to a delegate; DynamicInvoke with no arguments calls
                // it to check what it makes, which works only for parameterless delegates.
                if (instance is Delegate factory)
                {
                    Assert.True(factory.DynamicInvoke() != null, $"{type} made null");
                }
            }

            // The first three pairs must be one shared instance: the app's page is the container's
            // MainPage, and NavigationService and IEditablePreferences are also served under their
            // interfaces. EmergencyCallPage and IUdpClient must come back new on each call.
            Assert.Same(app.MainPage, Injection.Resolve<MainPage>());
            Assert.Same(Injection.Resolve<NavigationService>(), Injection.Resolve<INavigationService>());
            Assert.Same(Injection.Resolve<IEditablePreferences>(), Injection.Resolve<IPreferences>());
            Assert.Same(Injection.Resolve<IPttOverRtp>(), Injection.Resolve<IPttOverRtp>());
            Assert.NotSame(Injection.Resolve<EmergencyCallPage>(), Injection.Resolve<EmergencyCallPage>());
            Assert.NotSame(Injection.Resolve<IUdpClient>(), Injection.Resolve<IUdpClient>());
        }

        /// <summary>
        /// Each row holds a registration and a fragment of the expected message: a string that
        /// needs an unregistered Uri, and a string and an object that each need the other.
        /// </summary>
        public static IEnumerable<object[]> BrokenRegistrations => new[]
        {
            new object[] { (Action<InjectionBuilder>)(b => b.RegisterSingleton<string>(i => i.Get<Uri>().ToString())), "No type registered for System.Uri" },
            new object[] { (Action<InjectionBuilder>)(b => b
                .RegisterSingleton<string>(i => i.Get<object>().ToString())
                .RegisterSingleton<object>(i => i.Get<string>())), "Circular registration" },
        };

        [Theory]
        [MemberData(nameof(BrokenRegistrations))]
        public void Broken_registration_fails_with_a_clear_message(Action<InjectionBuilder> register, string expected)
        {
            // The container is built without App, so no Forms setup is needed here.
            var builder = new InjectionBuilder();
            register(builder);
            // Build has to succeed for these registrations; the fault shows only when
            // Get<string>() runs.
            var injection = builder.Build();

            // Contains, not Equal, so the message may carry more text, such as the chain of types.
            var error = Assert.Throws<InvalidOperationException>(() => injection.Get<string>());
            Assert.Contains(expected, error.Message);
        }

        /// <summary>
        /// BeginInvokeOnMainThread runs the action at once on the calling thread and
        /// IsInvokeRequired is false, so UI-thread work runs synchronously in the test. StartTimer
        /// drops its callback, so timers never fire.
        /// </summary>
        private class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => false;
            public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;
            public string RuntimePlatform => "Desktop";
            public void BeginInvokeOnMainThread(Action action) => action();
            public Ticker CreateTicker() => throw new NotSupportedException();
            public System.Reflection.Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => throw new NotSupportedException();
            public string GetMD5Hash(string input) => throw new NotSupportedException();
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
            public Color GetNamedColor(string name) => Color.Default;
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            public void OpenUriAction(Uri uri) => throw new NotSupportedException();
            public void StartTimer(TimeSpan interval, Func<bool> callback) { }
            public void QuitApplication() { }
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
        }

        /// <summary>
        /// Pixel and scaled sizes are equal because ScalingFactor is 1.
        /// </summary>
        private class ScreenInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(360, 640);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 1;
        }

        private class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        private class StandInPlatform : IPlatform
        {
            public bool IsReflectionEmitSupported => true;
            public bool SupportsUseDefaultGateway => false;
            public string BaseResourceURL => "file:///";
        }

        private class SilentRecorder : IAudioRecorder
        {
            public SilentRecorder(RtpAudioSettings settings, ILogger logger) { }
            public bool IsEventDriven => false;
            public void RegisterAudioCallback(Action<short[]> audioCallback) { }
            public void Start() { }
            public void Read(short[] buffer) { }
            public void Mute() { }
            public void Unmute() { }
        }

        private class MutePlayer : IAudioPlayer
        {
            public MutePlayer(IEditablePreferences preferences, RtpAudioSettings settings) { }
            public bool IsEventDriven => false;
            public void RegisterAudioCallback(Func<(short[] buffer, Action<JitterBufferEntry> returnfunc, JitterBufferEntry entry)> audioCallback) { }
            public void Start() { }
            public void Stop() { }
            public Task Play(short[] data) => Task.CompletedTask;
            public void Mute() { }
            public void Unmute() { }
        }

        private class NoWifi : IWifiService
        {
            public NoWifi(IMessenger messenger) { }
            public string GatewayAddress => null;
            public event EventHandler GatewayAddressChanged { add { } remove { } }
        }

        private class NoImages : IImageService
        {
            public SKImage Load(string name) => null;
        }

        private class TempFolderSqlite : ISqliteConnectionFactory
        {
            private readonly string _folder;

            public TempFolderSqlite(string folder) => _folder = folder;

            /// <summary>
            /// Every database path is joined onto the temp folder; the second argument is
            /// sqlite-net's storeDateTimeAsTicks.
            /// </summary>
            public SQLiteConnection GetConnection(string databasePath) => new SQLiteConnection(Path.Combine(_folder, databasePath), true);
        }
    }
}
