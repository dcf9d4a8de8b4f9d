/*
 * Builds the app's object graph: Setup fills a fresh InjectionBuilder with factory lambdas in
 * three groups (pages and view models, services, RTP audio), lets the platform add its own, then
 * builds the Injection and publishes it as Injection.Current. Each lambda receives the Injection
 * and pulls its dependencies with i.Get when it runs, so the graph is wired lazily on first
 * resolve, not during Setup. RegisterSingleton entries are shared, while Register entries are made
 * anew on each Get. Aliases such as INavigationService to NavigationService and IPreferences to
 * IEditablePreferences forward to another registration, so both types yield one object.
 */
using System;
using HeadExtension.Core;
using HeadExtension.Core.Protobuf;
using HeadExtension.Core.Rtp;
using HeadExtension.Core.Services;
using HeadExtension.Core.ViewModels;
using RemoteApp.Forms.Views;
using Serilog;
using Serilog.Core;
using Xamarin.Forms;

namespace RemoteApp.Forms.Services
{
    /// <summary>
    /// Registers the Forms and core types, then the platform's own (the logger, devices, storage and
    /// images), and makes the result the Injection that Injection.Resolve uses.
    /// </summary>
    public static class RemoteAppInjection
    {
        /// <summary>
        /// Resolves the Logger singleton, which the platform callback registers rather than this
        /// class. It then derives a Serilog logger whose SourceContext is T's full name, so each
        /// consumer's log lines name their class. Because this runs inside the factories, a
        /// transient page such as HelpPage gets a new contextual logger each time one is made.
        /// </summary>
        private static ILogger LoggerFor<T>(Injection injection) => injection.Get<Logger>().ForContext<T>();

        /// <summary>
        /// Must complete before anything calls Injection.Resolve. The callback has to register the
        /// types these factories resolve but never register themselves: Logger, IPlatform,
        /// IWifiService, IAudioRecorder, IAudioPlayer, IGainControl and ISqliteConnectionFactory. A
        /// missing one shows up only when a Get first needs it, as an InvalidOperationException
        /// naming the type.
        /// </summary>
        public static void Setup(Action<InjectionBuilder> platformTypeRegistrations)
        {
            // No factory runs during Setup, so registration order is free: MenuViewModel's factory
            // asks for IRtpAudio, which is registered further down, and still gets it. The
            // Func<PttPage> entries are singletons wrapping a transient: the delegate is shared,
            // but each call runs i.Get<PttPage>() and returns a new PttPage, so MainPage, which
            // holds the delegate, gets a fresh page every time. UserInteraction likewise receives
            // a lambda, so Application.Current.MainPage is read whenever it invokes that lambda,
            // not when the singleton is built.
            var builder = new InjectionBuilder();

            // Pages and view models. The modal pages and their view models clean up when they
            // disappear, so each navigation gets new ones.
            builder
                .RegisterSingleton(i => new MainPage(
                    i.Get<IPermissionsService>(),
                    i.Get<Func<PttPage>>(),
                    i.Get<Func<SettingsPage>>(),
                    i.Get<MainViewModel>(),
                    i.Get<Func<HelpPage>>(),
                    i.Get<Func<AboutPage>>()))
                .RegisterSingleton<Func<PttPage>>(i => () => i.Get<PttPage>())
                .RegisterSingleton<Func<SettingsPage>>(i => () => i.Get<SettingsPage>())
                .RegisterSingleton<Func<HelpPage>>(i => () => i.Get<HelpPage>())
                .RegisterSingleton<Func<AboutPage>>(i => () => i.Get<AboutPage>())
                .Register(i => new PttPage())
                .Register(i => new SettingsPage(i.Get<SettingsViewModel>()))
                .Register(i => new HelpPage(i.Get<HelpViewModel>(), LoggerFor<HelpPage>(i)))
                .Register(i => new AboutPage(i.Get<AboutViewModel>(), LoggerFor<AboutPage>(i)))
                .Register(i => new IndividualCallPage(i.Get<IndividualCallViewModel>()))
                .Register(i => new CallNotificationView(i.Get<CallNotificationViewModel>()))
                .Register(i => new EmergencyCallPage(i.Get<EmergencyViewModel>()))
                .RegisterSingleton(i => new MainViewModel(i.Get<IMessenger>(), i.Get<INavigationService>(), i.Get<IPttOverRtp>()))
                .RegisterSingleton(i => new SettingsViewModel(
                    i.Get<IEditablePreferences>(),
                    i.Get<IPlatform>(),
                    i.Get<ILogService>(),
                    i.Get<INavigationService>(),
                    LoggerFor<SettingsViewModel>(i)))
                .RegisterSingleton(i => new HelpViewModel(i.Get<INavigationService>(), i.Get<IPlatform>()))
                .RegisterSingleton(i => new AboutViewModel(i.Get<IAppInfoService>(), i.Get<INavigationService>()))
                .Register(i => new IndividualCallViewModel(
                    i.Get<IPttOverRtp>(),
                    i.Get<IPermissionsService>(),
                    i.Get<IMessenger>(),
                    i.Get<IUserInteraction>(),
                    i.Get<INavigationService>(),
                    i.Get<IColorsService>(),
                    LoggerFor<IndividualCallViewModel>(i)))
                .Register(i => new CallNotificationViewModel(
                    i.Get<IPttOverRtp>(),
                    i.Get<IMessenger>(),
                    i.Get<INavigationService>(),
                    LoggerFor<CallNotificationViewModel>(i)))
                .Register(i => new EmergencyViewModel(
                    i.Get<IEmergencyService>(),
                    i.Get<IMessenger>(),
                    i.Get<IPttOverRtp>(),
                    i.Get<IPermissionsService>(),
                    i.Get<INavigationService>(),
                    i.Get<IUserInteraction>(),
                    i.Get<IColorsService>(),
                    LoggerFor<EmergencyViewModel>(i)))
                .RegisterSingleton(i => new GroupsViewModel(
                    i.Get<IGroupsProvider>(),
                    i.Get<IPttOverRtp>(),
                    LoggerFor<GroupsViewModel>(i),
                    i.Get<IColorsService>(),
                    i.Get<INavigationService>()))
                .RegisterSingleton(i => new PttViewModel(
                    i.Get<IPttOverRtp>(),
                    i.Get<IPermissionsService>(),
                    i.Get<IGroupsProvider>(),
                    i.Get<IMessenger>(),
                    i.Get<IUserInteraction>(),
                    LoggerFor<PttViewModel>(i),
                    i.Get<IEmergencyService>(),
                    i.Get<IWifiService>(),
                    i.Get<INavigationService>(),
                    i.Get<IColorsService>()))
                .RegisterSingleton(i => new MenuViewModel(
                    i.Get<INavigationService>(),
                    i.Get<IRtpAudio>(),
                    i.Get<IEditablePreferences>(),
                    i.Get<IMessenger>()));

            // Services. App registers the root page and the modals on the NavigationService that
            // the view models navigate with, so both types give the same instance.
            builder
                .RegisterSingleton(i => new NavigationService())
                .RegisterSingleton<INavigationService>(i => i.Get<NavigationService>())
                .RegisterSingleton<ILogger>(i => i.Get<Logger>())
                .RegisterSingleton<IMessenger>(i => new FormsMessenger())
                .RegisterSingleton<IAppState>(i => new AppState(i.Get<IMessenger>(), LoggerFor<AppState>(i)))
                .RegisterSingleton<IPermissionsService>(i => new PermissionsService())
                .RegisterSingleton<IUserInteraction>(i => new UserInteraction(() => Application.Current.MainPage))
                .RegisterSingleton<IColorsService>(i => new ColorsService())
                .RegisterSingleton<IAppInfoService>(i => new AppInfoService())
                .RegisterSingleton<ILogService>(i => new LogService())
                .RegisterSingleton<IDefaultPreferences>(i => new DefaultPreferences(i.Get<IPlatform>()))
                .RegisterSingleton<IEditablePreferences>(i => new EditablePreferences(i.Get<IDefaultPreferences>()))
                .RegisterSingleton<IPreferences>(i => i.Get<IEditablePreferences>())
                .RegisterSingleton<IPttOverRtp>(i => new PttOverRtp(
                    i.Get<IRadioCommandService>(),
                    i.Get<IRtpAudio>(),
                    i.Get<IEditablePreferences>(),
                    LoggerFor<PttOverRtp>(i),
                    i.Get<IGroupsProvider>(),
                    i.Get<IMessenger>(),
                    i.Get<IEmergencyService>(),
                    i.Get<IRadioAddressService>()))
                .RegisterSingleton<IRadioCommandService>(i => new CoapService(
                    LoggerFor<CoapService>(i),
                    i.Get<ProtobufConvert>(),
                    i.Get<IMessenger>()))
                .RegisterSingleton(i => new ProtobufConvert(i.Get<IPlatform>()))
                .RegisterSingleton<IGroupsProvider>(i => new GroupsProvider(
                    i.Get<IRadioCommandService>(),
                    i.Get<IDataStorageService>(),
                    LoggerFor<GroupsProvider>(i),
                    i.Get<IEndpointsAdder>()))
                .RegisterSingleton<IEndpointsAdder>(i => new EndpointsAdder(
                    i.Get<IDataStorageService>(),
                    i.Get<IRadioCommandService>(),
                    LoggerFor<EndpointsAdder>(i)))
                .RegisterSingleton<IDataStorageService>(i => new DataStorageService(i.Get<ISqliteConnectionFactory>()))
                .RegisterSingleton<IEmergencyService>(i => new EmergencyService(
                    i.Get<IRadioCommandService>(),
                    i.Get<IRtpAudio>(),
                    i.Get<IDateTimeService>(),
                    i.Get<IDelayService>()))
                .RegisterSingleton<IDateTimeService>(i => new DateTimeService())
                .RegisterSingleton<IDelayService>(i => new DelayService())
                .RegisterSingleton<IRadioAddressService>(i => new RadioAddressService(i.Get<IEditablePreferences>(), i.Get<IWifiService>()));

            // Audio over RTP. The sender and the receiver each own their socket, thread and event.
            builder
                .RegisterSingleton(i => new RtpAudioSettings())
                .RegisterSingleton<IRtpAudio>(i => new RtpAudio(i.Get<IRtpSender>(), i.Get<IRtpReceiver>(), i.Get<IRadioCommandService>()))
                .RegisterSingleton<IRtpSender>(i => new RtpSender(
                    i.Get<IUdpClient>(),
                    i.Get<IThread>(),
                    i.Get<IAudioRecorder>(),
                    i.Get<IMuLawEncoder>(),
                    LoggerFor<RtpSender>(i),
                    i.Get<IRtpPacketParser>(),
                    i.Get<IManualResetEvent>(),
                    i.Get<RtpAudioSettings>(),
                    i.Get<IGainControl>()))
                .RegisterSingleton<IRtpReceiver>(i => new RtpReceiver(
                    i.Get<IUdpClient>(),
                    i.Get<IThread>(),
                    i.Get<IAsyncThread>(),
                    i.Get<IAudioPlayer>(),
                    i.Get<IRtpPacketParser>(),
                    i.Get<IMuLawDecoder>(),
                    i.Get<JitterBuffer>(),
                    i.Get<RtpAudioSettings>(),
                    i.Get<MemoryPool<JitterBufferEntry>>(),
                    LoggerFor<RtpReceiver>(i)))
                .Register<IUdpClient>(i => new UdpSocketClient())
                .Register<IThread>(i => new RepeatingThread())
                .Register<IAsyncThread>(i => new AsyncThread())
                .Register<IManualResetEvent>(i => new ManualResetEventSlimWrapper())
                .RegisterSingleton<IRtpPacketParser>(i => new RtpPacketParser())
                .RegisterSingleton<IMuLawEncoder>(i => new MuLawEncoder())
                .RegisterSingleton<IMuLawDecoder>(i => new MuLawDecoder())
                .RegisterSingleton(i => new JitterBuffer())
                .RegisterSingleton(i => new MemoryPool<JitterBufferEntry>(() => new JitterBufferEntry(i.Get<RtpAudioSettings>())));

            // Runs after the core registrations and before Build, on the same builder. Platform
            // factories may resolve core types, and core factories platform ones, because nothing
            // is instantiated yet. A dependency that loops between singletons breaks this: if
            // CoapService's factory asked for IPttOverRtp, whose factory asks for
            // IRadioCommandService, the first resolve would throw "Circular registration" instead
            // of recursing.
            platformTypeRegistrations(builder);

            // Until this assignment, Injection.Resolve throws InvalidOperationException, so
            // nothing may resolve during Setup. Running Setup again replaces Current with a new
            // Injection whose singletons are made afresh on first Get. Objects already handed out
            // by the previous one keep their old dependencies.
            Injection.Current = builder.Build();
        }
    }
}
