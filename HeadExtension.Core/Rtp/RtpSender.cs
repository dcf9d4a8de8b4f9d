/*
 * Captures audio and sends it as RTP over UDP: each frame gets gain applied, is mu-law encoded and
 * wrapped in a version 2 PCMU packet with the current sequence number, timestamp and SSRC. Frames
 * come either from a recorder callback or from a repeating sender thread that reads while unmuted.
 * Start connects with retries and wakes a sender parked after a failed send; Unmute begins a fresh
 * stream with sequence 0 and a new random SSRC.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using HeadExtension.Core.Services;
using Serilog;

namespace HeadExtension.Core.Rtp
{
    public class RtpSender : IRtpSender, IDisposable
    {
        private readonly IThread _rtpSenderThread;
        private readonly IUdpClient _client;
        private readonly IAudioRecorder _audioRecorder;
        private readonly IMuLawEncoder _muLawEncoder;
        private readonly ILogger _logger;
        private readonly IRtpPacketParser _rtpPacketParser;
        private readonly Random _random;
        /// <summary>
        /// Set while unmuted; the sender thread blocks on it before each read, so nothing is read
        /// or sent while muted.
        /// </summary>
        private readonly IManualResetEvent _unmutedEvent;
        private readonly RtpAudioSettings _rtpAudioSettings;
        private bool _started = false;
        private readonly ManualResetEvent _ready;
        private readonly IGainControl _gainControl;
        private readonly short[] _bufferAudio;
        private readonly byte[] _bufferMuLaw;
        /// <summary>
        /// Volatile because Unmute changes these from a thread other than the one building packets.
        /// </summary>
        private volatile ushort _sequenceNumber;
        /// <summary>
        /// Starts at a random value and advances by one frame's sample count per packet counted as
        /// sent.
        /// </summary>
        private uint _timestamp;
        private volatile uint _ssrcIdentifier;

        public RtpSender(
            IUdpClient client,
            IThread rtpSenderThread,
            IAudioRecorder audioRecorder,
            IMuLawEncoder muLawEncoder,
            ILogger logger,
            IRtpPacketParser rtpPacketParser,
            IManualResetEvent unmutedEvent,
            RtpAudioSettings rtpAudioSettings,
            IGainControl gainControl
        )
        {
            _client = client;
            _rtpSenderThread = rtpSenderThread;
            _audioRecorder = audioRecorder;
            _muLawEncoder = muLawEncoder;
            _rtpPacketParser = rtpPacketParser;
            _logger = logger;
            _rtpAudioSettings = rtpAudioSettings;
            _gainControl = gainControl;
            _unmutedEvent = unmutedEvent;
            _random = new Random();
            _timestamp = RandomUInt();
            _bufferAudio = new short[_rtpAudioSettings.SamplesPerPacket];
            _bufferMuLaw = new byte[_rtpAudioSettings.SamplesPerPacket];
            _ready = new ManualResetEvent(false);
        }

        /// <summary>
        /// Retries every 1000 ms with no limit until the client connects; each call then wakes a
        /// parked sender, and only the first sets up capture.
        /// </summary>
        public async Task Start(string address, int port)
        {
            var connected = false;

            while(!connected)
            {
                try
                {
                    _client.Start();
                    _client.Connect(address, port);
                    connected = true;
                }
                catch(UdpClientException e)
                {
                    _logger.Warning($"Failed to connect to RtpSender UdpSocket {e.Message} retrying in 1000 ms");
                    await Task.Delay(1000);
                }
            }

            _ready.Set();

            if (_started)
            {
                return;
            }

            if (_audioRecorder.IsEventDriven)
            {
                // In callback mode the send result is ignored, so a failed send simply drops that
                // frame.
                _audioRecorder.RegisterAudioCallback(audio =>
                {
                    ProcessAudio(audio);
                });
            }

            _audioRecorder.Start();
            _started = true;

            if (!_audioRecorder.IsEventDriven)
            {
                _rtpSenderThread.StartRepeating(
                    RtpSenderWorker,
                    "Sender Thread",
                    ThreadPriority.Highest
                );
            }
        }

        public void Stop()
        {
            // Cleared first, so the first send that fails after Stop waits for the next Start.
            _ready.Reset();
            _client.Close();
        }

        /// <summary>
        /// Returns false only when Send reports failure, leaving the counters unchanged; a
        /// SocketException is logged and counted as sent. Gain changes the caller's buffer in
        /// place, and the buffer must not exceed SamplesPerPacket, since _bufferMuLaw is sized to
        /// it and sent whole.
        /// </summary>
        private bool ProcessAudio(short[] buffer)
        {
            _gainControl.ApplyInPlace(buffer);

            for(var i = 0; i < buffer.Length; i++)
            {
                _bufferMuLaw[i] = _muLawEncoder.LinearToMuLawSample(buffer[i]);
            }

            var packet = new RtpPacket
            {
                Version = 2,
                Padding = false,
                ExtensionPresent = false,
                CsrcCount = 0,
                Marker = false,
                PayloadType = PayloadType.PCMU,
                SequenceNumber = _sequenceNumber,
                TimeStamp = _timestamp,
                SsrcIdentifier = _ssrcIdentifier,
                CsrcIdentifiers = new uint[] { },
                Payload = _bufferMuLaw,
            };

            var packetBytes = _rtpPacketParser.ToBytes(packet);

            try
            {
                if (!_client.Send(packetBytes))
                {
                    return false;
                }
            }
            catch(SocketException e)
            {
                _logger.Warning("Error sending RTP: " + e.Message);
            }

            // The sequence wraps from 65535 to 0 as a ushort; with 160 samples per packet,
            // timestamp T becomes T+160, then T+320.
            _sequenceNumber++;
            _timestamp += (uint)_rtpAudioSettings.SamplesPerPacket;

            return true;
        }

        /// <summary>
        /// One pass per repetition: wait until unmuted, read a frame, send it, and after a failed
        /// send park until Start signals, resetting the event for the next failure.
        /// </summary>
        private void RtpSenderWorker()
        {
            try
            {
                _unmutedEvent.Wait();

                _audioRecorder.Read(_bufferAudio);

                var success = ProcessAudio(_bufferAudio);

                if(!success)
                {
                    _ready.WaitOne();
                    _ready.Reset();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error occured in RTP Sender Thread: " + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Four random bytes read as an unsigned integer give any value from 0 to uint.MaxValue.
        /// </summary>
        private uint RandomUInt()
        {
            var b = new byte[4];

            _random.NextBytes(b);

            return BitConverter.ToUInt32(b, 0);
        }

        /// <summary>
        /// Clearing the event first halts the sender thread at its next wait before the recorder is
        /// muted.
        /// </summary>
        public void Mute()
        {
            _unmutedEvent.Reset();
            _audioRecorder.Mute();
        }

        public void Unmute()
        {
            // Sequence and SSRC are reset before the sender is released, so no packet mixes old
            // and new values; the timestamp carries on.
            _sequenceNumber = 0;
            _ssrcIdentifier = RandomUInt();
            _unmutedEvent.Set();
            _audioRecorder.Unmute();
        }

        public uint SsrcIdentifier => _ssrcIdentifier;

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _unmutedEvent.Dispose();
                _rtpSenderThread.Dispose();
                _client.Close();
                _ready.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
