/*
 * Registers the Android implementations of the platform services on the injection builder, each as
 * a singleton factory that receives the container. Factories pull other services, such as
 * RtpAudioSettings, IEditablePreferences and IMessenger, from the container when first resolved.
 * The Logger singleton is built from the folder given by ILogService. LoggerFor then derives
 * per-class loggers from it. The Context passed to RegisterTypes is captured by the closures that
 * need system services or the application context.
 */
using System;
using System.IO;
using Android.Content;
using Android.Media;
using HeadExtension.Core;
using HeadExtension.Core.Rtp;
using HeadExtension.Core.Services;
using RemoteApp.Forms.Droid.Services;
using RemoteApp.Forms.Services;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.Xamarin;

namespace RemoteApp.Forms.Droid {
    public static class AndroidInjection {
        /// <summary>
        /// ForContext(typeof(T)) sets SourceContext, which the file output template prints in
        /// parentheses, so each line shows which class wrote it.
        /// </summary>
        private static ILogger LoggerFor<T>(Injection injection) {
            var logger = injection.Get<Logger>();
            return logger.ForContext(typeof(T));
        }

        /// <summary>
        /// The file lives directly in the folder from ILogService, e.g. "&lt;folder&gt;/log.txt";
        /// the daily rolling interval makes the sink add a date to that name.
        /// </summary>
        private static Logger CreateLogger(ILogService logService) {
            var logFilePath = Path.Combine(logService.GetLogFolder(), "log.txt");

            // Log files roll daily, the newest 31 are kept and each is capped at 1,024,000 bytes.
            // The file is not shared, because the sink refuses lifecycle hooks on shared files.
            // Debug is the minimum level for both the file and the Android log.
            return new LoggerConfiguration()
                .Enrich.FromLogContext()
                .WriteTo.File(
                    logFilePath,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] ({SourceContext}) {Message}{NewLine}{Exception}",
                    rollingInterval: Serilog.RollingInterval.Day,
                    retainedFileCountLimit: 31,
                    fileSizeLimitBytes: 1024000,
                    hooks: new LoggingFileLifecycleCycleHooks())
                .WriteTo.AndroidLog()
                .MinimumLevel.Debug()
                .CreateLogger();
        }

        /// <summary>
        /// The AudioManager singleton is taken from the captured Context and then handed to the
        /// audio player. The image service receives context.ApplicationContext rather than the
        /// Context itself.
        /// </summary>
        public static void RegisterTypes(InjectionBuilder injection, Context context) {
            injection
                .RegisterSingleton(i => CreateLogger(i.Get<ILogService>()))
                .RegisterSingleton<IPlatform>(i => new PlatformAndroid())
                .RegisterSingleton<IAudioRecorder>(i => new AndroidAudioRecorder(
                    i.Get<RtpAudioSettings>(),
                    LoggerFor<AndroidAudioRecorder>(i)))
                .RegisterSingleton(i => (AudioManager)context.GetSystemService(Context.AudioService))
                .RegisterSingleton<IAudioPlayer>(i => new AndroidAudioPlayer(
                    i.Get<AudioManager>(),
                    i.Get<IEditablePreferences>(),
                    i.Get<RtpAudioSettings>()))
                .RegisterSingleton<IWifiService>(i => new WifiServiceAndroid(context, i.Get<IMessenger>()))
                .RegisterSingleton<IImageService>(i => new ImageService(context.ApplicationContext))
                .RegisterSingleton<ISqliteConnectionFactory>(i => new SqliteConnectionFactory())
                .RegisterSingleton<IGainControl>(i => new AutomaticGainControl());
        }
    }
}
