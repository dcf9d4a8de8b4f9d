// Stands in for the Android head's MainActivity on the desktop: sets up the platform, builds App with the
// desktop's registrations, starts and activates it on the UI thread, shows toasts and the background service's
// start and stop as lines, and reads the typed commands that play the touch screen.
using System;
using System.IO;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Services;
using RemoteApp.Forms;
using RemoteApp.Forms.Services;
using Xamarin.Essentials;

namespace Host
{
    internal sealed class HostSettings
    {
        /// <summary>
        /// The Wi-Fi gateway, which is the radio's address.
        /// </summary>
        public string RadioAddress { get; set; } = "127.0.0.1";

        public string DataFolder { get; set; } = Path.Combine(Path.GetTempPath(), "remoteapp-host");

        public string MicrophoneFile { get; set; }

        public string SpeakerFile { get; set; }

        public bool MicrophoneWithheld { get; set; }

        /// <summary>
        /// The Android head's folder (RemoteApp.Forms.Droid), for its drawables and assets.
        /// </summary>
        public string DroidFolder { get; } = FindDroidFolder();

        private static string FindDroidFolder()
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (var folder = new DirectoryInfo(start); folder != null; folder = folder.Parent)
                {
                    var candidate = Path.Combine(folder.FullName, "RemoteApp.Forms.Droid");
                    if (Directory.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            return Path.Combine(Directory.GetCurrentDirectory(), "RemoteApp.Forms.Droid");
        }

        public static HostSettings Parse(string[] args)
        {
            var settings = new HostSettings();
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--radio": settings.RadioAddress = args[++i]; break;
                    case "--data": settings.DataFolder = Path.GetFullPath(args[++i]); break;
                    case "--mic": settings.MicrophoneFile = Path.GetFullPath(args[++i]); break;
                    case "--speaker": settings.SpeakerFile = Path.GetFullPath(args[++i]); break;
                    case "--deny-mic": settings.MicrophoneWithheld = true; break;
                    default: throw new ArgumentException($"Unknown setting {args[i]}. Settings: --radio ADDRESS --data FOLDER --mic FILE --speaker FILE --deny-mic");
                }
            }
            return settings;
        }
    }

    internal static class Program
    {
        private static readonly object _activity = new object();

        private static int Main(string[] args)
        {
            HostSettings settings;
            try
            {
                settings = HostSettings.Parse(args);
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }

            var ui = new UiThread();
            Directory.CreateDirectory(settings.DataFolder);
            HostEnvironment.DataDirectory = settings.DataFolder;
            HostEnvironment.MicrophoneWithheld = settings.MicrophoneWithheld;
            HostEnvironment.MainThreadContext = ui;
            HostEnvironment.MainThread = ui.Thread;
            // The database goes to Environment.SpecialFolder.ApplicationData, which on Linux is
            // $XDG_CONFIG_HOME: kept under the data folder so that separate runs stay apart.
            var configFolder = Path.Combine(settings.DataFolder, "config");
            Directory.CreateDirectory(configFolder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configFolder);
            // Should the gateway setting be switched off, the radio address is still this machine's.
            if (Preferences.Get(nameof(IPreferences.RadioIPAddress), null) == null)
            {
                Preferences.Set(nameof(IPreferences.RadioIPAddress), settings.RadioAddress);
            }

            FormsPlatform.Init(ui);

            Screen screen = null;
            IAppState appState = null;
            ui.Invoke(() =>
            {
                // MainActivity.OnCreate
                var app = new App(injection => HostInjection.RegisterTypes(injection, settings));
                screen = new Screen(app);

                // MainActivity.OnStart, after the Forms activity has started the application.
                app.SendStart();
                Injection.Resolve<IPttOverRtp>();
                appState = Injection.Resolve<IAppState>();
                appState.Activate();

                var preferences = Injection.Resolve<IPreferences>();
                if (preferences.BackgroundOperationEnabled)
                {
                    Output.Line("background service: start");
                }

                var messenger = Injection.Resolve<IMessenger>();
                messenger.Subscribe<ErrorMessage>(_activity, message => Output.Line($"toast: {message.Message}"));
                messenger.Subscribe<BackgroundOperationChangeMessage>(_activity, message =>
                    Output.Line(message.BackgroundOperationEnabled ? "background service: start" : "background service: stop"));

                // The window shows the main page once the activity has started.
                screen.ShowMainPage();
            });
            ui.Settle();

            var commands = new Commands(screen, ui);
            string line;
            while ((line = Console.ReadLine()) != null && commands.Execute(line.Trim()))
            {
            }

            // MainActivity.OnStop
            ui.Invoke(() =>
            {
                var messenger = Injection.Resolve<IMessenger>();
                messenger.Unsubscribe<ErrorMessage>(_activity);
                messenger.Unsubscribe<BackgroundOperationChangeMessage>(_activity);
                appState?.Deactivate();
            });
            ui.Settle();
            Output.Line("quit");
            // On a phone the system ends the process; here the core's foreground audio thread would keep it alive.
            Environment.Exit(0);
            return 0;
        }
    }
}
