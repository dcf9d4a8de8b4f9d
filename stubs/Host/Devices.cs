// Stands in for the Android head's device services (RemoteApp.Forms.Droid/Services and AndroidInjection):
// microphone and speaker as files, Wi-Fi gateway and platform from the host's settings, drawables from the Android head's
// Resources folder, and the same registrations and logger as AndroidInjection.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HeadExtension.Core;
using HeadExtension.Core.Rtp;
using HeadExtension.Core.Services;
using RemoteApp.Forms.Droid.Services;
using RemoteApp.Forms.Services;
using Serilog;
using Serilog.Core;
using SkiaSharp;

namespace Host
{
    /// <summary>
    /// The microphone: 16-bit little-endian mono PCM at the RTP sample rate read from a file, paced at real time
    /// (20 ms per 160 samples). Each unmute (a press of the talk button) starts the file again; past its end, or
    /// without a file, it records silence.
    /// </summary>
    internal sealed class FileAudioRecorder : IAudioRecorder
    {
        private readonly RtpAudioSettings _rtpAudioSettings;
        private readonly string _path;
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly object _lock = new object();
        private Stream _stream;
        private long _samplesRead;

        public FileAudioRecorder(RtpAudioSettings rtpAudioSettings, string path)
        {
            _rtpAudioSettings = rtpAudioSettings;
            _path = path;
        }

        public bool IsEventDriven => false;

        public void RegisterAudioCallback(Action<short[]> audioCallback)
        {
            throw new InvalidOperationException("The file recorder doesn't support event driven operation.");
        }

        public void Start() => Rewind();

        public void Read(short[] buffer)
        {
            TimeSpan due;
            // Unmute rewinds from another thread while the sender thread reads.
            lock (_lock)
            {
                var count = _rtpAudioSettings.SamplesPerPacket;
                var bytes = new byte[count * 2];
                var read = 0;
                while (_stream != null && read < bytes.Length)
                {
                    var n = _stream.Read(bytes, read, bytes.Length - read);
                    if (n == 0)
                    {
                        break;
                    }
                    read += n;
                }

                for (var i = 0; i < count; i++)
                {
                    buffer[i] = i * 2 + 1 < read ? BitConverter.ToInt16(bytes, i * 2) : (short)0;
                }

                _samplesRead += count;
                due = TimeSpan.FromSeconds((double)_samplesRead / _rtpAudioSettings.SampleRate) - _clock.Elapsed;
            }

            // The read returns when the samples would have been recorded.
            if (due > TimeSpan.Zero)
            {
                Thread.Sleep(due);
            }
        }

        public void Mute()
        {
        }

        public void Unmute() => Rewind();

        private void Rewind()
        {
            lock (_lock)
            {
                _stream?.Dispose();
                _stream = _path != null && File.Exists(_path) ? File.OpenRead(_path) : null;
                _samplesRead = 0;
                _clock.Restart();
            }
        }
    }

    /// <summary>
    /// The speaker: played samples (16-bit little-endian mono PCM) are appended to a file, paced at real time as
    /// the phone's blocking write paces them. Muted audio is dropped.
    /// </summary>
    internal sealed class FileAudioPlayer : IAudioPlayer
    {
        private readonly RtpAudioSettings _rtpAudioSettings;
        private readonly string _path;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private long _samplesPlayed;
        private bool _muted;

        public FileAudioPlayer(RtpAudioSettings rtpAudioSettings, string path)
        {
            _rtpAudioSettings = rtpAudioSettings;
            _path = path;
        }

        public bool IsEventDriven => false;

        public void RegisterAudioCallback(Func<(short[] buffer, Action<JitterBufferEntry> returnfunc, JitterBufferEntry entry)> audioCallback)
        {
            throw new PlatformNotSupportedException("Event driven audio is not supported by the file player.");
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public async Task Play(short[] data)
        {
            if (!_muted && _path != null)
            {
                var bytes = new byte[data.Length * 2];
                Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
                using (var file = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    file.Write(bytes, 0, bytes.Length);
                }
            }

            // Played time runs on from where it stands, or from now after a pause longer than a packet.
            var now = _clock.Elapsed.TotalSeconds * _rtpAudioSettings.SampleRate;
            if (_samplesPlayed < now - _rtpAudioSettings.SamplesPerPacket)
            {
                _samplesPlayed = (long)now;
            }
            _samplesPlayed += data.Length;
            var due = TimeSpan.FromSeconds((double)_samplesPlayed / _rtpAudioSettings.SampleRate) - _clock.Elapsed;
            await Task.Delay(due > TimeSpan.Zero ? due : TimeSpan.Zero);
        }

        public void Mute() => _muted = true;

        public void Unmute() => _muted = false;
    }

    /// <summary>
    /// The Wi-Fi network: its gateway is the address given to the host, and it never changes.
    /// </summary>
    internal sealed class DesktopWifiService : IWifiService
    {
        public DesktopWifiService(string gatewayAddress)
        {
            GatewayAddress = gatewayAddress;
        }

        public string GatewayAddress { get; }

        public event EventHandler GatewayAddressChanged
        {
            add { }
            remove { }
        }
    }

    internal sealed class PlatformDesktop : IPlatform
    {
        private readonly string _assetsFolder;

        public PlatformDesktop(string assetsFolder)
        {
            _assetsFolder = assetsFolder;
        }

        public bool IsReflectionEmitSupported => true;

        /// <summary>
        /// As on the phone: the radio is the gateway of the network, here the address given to the host.
        /// </summary>
        public bool SupportsUseDefaultGateway => true;

        public string BaseResourceURL => new Uri(_assetsFolder + Path.DirectorySeparatorChar).AbsoluteUri;
    }

    /// <summary>
    /// Decodes the named drawable PNG from the Android head's Resources/drawable folders; null when there is none.
    /// </summary>
    internal sealed class DrawableImageService : IImageService
    {
        private readonly string _resourcesFolder;

        public DrawableImageService(string resourcesFolder)
        {
            _resourcesFolder = resourcesFolder;
        }

        public SKImage Load(string name)
        {
            var path = Directory.Exists(_resourcesFolder)
                ? Directory.GetDirectories(_resourcesFolder, "drawable*")
                    .Select(folder => Path.Combine(folder, name + ".png"))
                    .FirstOrDefault(File.Exists)
                : null;
            return path == null ? null : SKImage.FromEncodedData(path);
        }
    }

    internal static class HostInjection
    {
        /// <summary>
        /// AndroidInjection's logger without the Android log: the same rolling file and its header hook, not shared.
        /// </summary>
        private static Logger CreateLogger(ILogService logService)
        {
            var logFilePath = Path.Combine(logService.GetLogFolder(), "log.txt");

            return new LoggerConfiguration()
                .Enrich.FromLogContext()
                .WriteTo.File(
                    logFilePath,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] ({SourceContext}) {Message}{NewLine}{Exception}",
                    rollingInterval: Serilog.RollingInterval.Day,
                    retainedFileCountLimit: 31,
                    fileSizeLimitBytes: 1024000,
                    hooks: new LoggingFileLifecycleCycleHooks())
                .MinimumLevel.Debug()
                .CreateLogger();
        }

        /// <summary>
        /// The registrations of AndroidInjection.RegisterTypes, with the desktop's devices.
        /// </summary>
        public static void RegisterTypes(InjectionBuilder injection, HostSettings settings)
        {
            injection
                .RegisterSingleton(i => CreateLogger(i.Get<ILogService>()))
                .RegisterSingleton<IPlatform>(i => new PlatformDesktop(Path.Combine(settings.DroidFolder, "Assets")))
                .RegisterSingleton<IAudioRecorder>(i => new FileAudioRecorder(i.Get<RtpAudioSettings>(), settings.MicrophoneFile))
                .RegisterSingleton<IAudioPlayer>(i => new FileAudioPlayer(i.Get<RtpAudioSettings>(), settings.SpeakerFile))
                .RegisterSingleton<IWifiService>(i => new DesktopWifiService(settings.RadioAddress))
                .RegisterSingleton<IImageService>(i => new DrawableImageService(Path.Combine(settings.DroidFolder, "Resources")))
                .RegisterSingleton<ISqliteConnectionFactory>(i => new SqliteConnectionFactory())
                .RegisterSingleton<IGainControl>(i => new AutomaticGainControl());
        }
    }
}
