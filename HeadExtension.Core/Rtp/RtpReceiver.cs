/*
 * Receives RTP audio over UDP and plays it. A repeating receiver thread parses each datagram into
 * a pooled JitterBufferEntry, decodes its mu-law payload to linear samples and enqueues it in the
 * jitter buffer. Playback dequeues entries and returns each to the pool once played, either as a
 * callback pulled by an event-driven player or as a loop on a separate audio thread, chosen on the
 * first Start. The _ready event parks the receiver loop after its socket closes until Start binds
 * again.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using HeadExtension.Core.Services;
using Serilog;

namespace HeadExtension.Core.Rtp
{
    public class RtpReceiver : IRtpReceiver, IDisposable
    {
        private readonly IThread _rtpReceiverThread;
        private readonly IAsyncThread _audioThread;
        private readonly IUdpClient _client;
        private readonly JitterBuffer _jitterBuffer;
        private readonly MemoryPool<JitterBufferEntry> _jitterBufferEntryPool;
        private readonly IAudioPlayer _audioPlayer;
        private readonly IRtpPacketParser _rtpPacketParser;
        private readonly IMuLawDecoder _muLawDecoder;
        private readonly RtpAudioSettings _rtpAudioSettings;
        private readonly ILogger _logger;
        /// <summary>
        /// Read from the player on the first Start; decides whether player calls run directly or
        /// are posted to the audio thread.
        /// </summary>
        private bool _eventDriven;
        private readonly ManualResetEvent _ready;
        private bool _started;
        private CancellationTokenSource _audioThreadCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Zero-filled, one packet long, returned when the buffer yields no entry so playback keeps
        /// its pace.
        /// </summary>
        private readonly short[] _silence;
        /// <summary>
        /// Consecutive GetAudio calls that found the buffer empty; a non-empty call sets it back to
        /// 0.
        /// </summary>
        private int _noPacketsCount;
        private byte[] _buffer = new byte[256];

        public RtpReceiver(
            IUdpClient client,
            IThread rtpReceiverThread,
            IAsyncThread audioThread,
            IAudioPlayer audioPlayer,
            IRtpPacketParser rtpPacketParser,
            IMuLawDecoder muLawDecoder,
            JitterBuffer jitterBuffer,
            RtpAudioSettings rtpAudioSettings,
            MemoryPool<JitterBufferEntry> jitterBufferEntryPool,
            ILogger logger
        )
        {
            _client = client;
            _rtpReceiverThread = rtpReceiverThread;
            _audioThread = audioThread;
            _audioPlayer = audioPlayer;
            _rtpPacketParser = rtpPacketParser;
            _muLawDecoder = muLawDecoder;
            _jitterBuffer = jitterBuffer;
            _jitterBufferEntryPool = jitterBufferEntryPool;
            _rtpAudioSettings = rtpAudioSettings;
            _logger = logger;

            _silence = new short[_rtpAudioSettings.SamplesPerPacket];
            _ready = new ManualResetEvent(false);
        }

        /// <summary>
        /// Each call rebinds the client and wakes a parked receiver loop; only the first also
        /// starts the threads and wires playback.
        /// </summary>
        public async Task Start(int port)
        {
            _client.Start(port);
            _ready.Set();

            if (_started)
            {
                return;
            }
            _started = true;

            _eventDriven = _audioPlayer.IsEventDriven;

            _logger.Debug("Starting RTP receiver");

            _rtpReceiverThread.StartRepeating(
                RtpReceiverWorker,
                "Receiver Thread",
                ThreadPriority.Highest
            );

            if (_eventDriven)
            {
                // The player pulls each frame and blocks on GetAudio; with the samples it gets a
                // release callback that returns the entry to the pool.
                _audioPlayer.RegisterAudioCallback(() =>
                {
                    var (entry, output) = GetAudio().Result;

                    return (output, OnFinishedWithJitterBufferEntry, entry);
                });
                _jitterBuffer.PacketsAvailable += (object sender, EventArgs args) =>
                {
                    _audioPlayer.Start();
                };
            }
            else
            {
                await _audioThread.Start(
                    AudioThreadWorker,
                    "Audio Thread",
                    ThreadPriority.Highest,
                    _audioThreadCancellationTokenSource.Token
                );
            }
        }

        private void OnFinishedWithJitterBufferEntry(JitterBufferEntry e)
        {
            if (e != null)
            {
                _jitterBufferEntryPool.Add(e);
            }
        }

        /// <summary>
        /// Only closes the socket; the receiver loop then parks while playback continues,
        /// outputting silence once the buffer drains.
        /// </summary>
        public void Stop()
        {
            _client.Close();
        }

        /// <summary>
        /// Stops the player, blocks a pool thread until a packet is buffered, then restarts it, so
        /// the audio loop stalls rather than playing silence.
        /// </summary>
        private async Task WaitForPacket()
        {
            await StopAudioPlayer();
            await Task.Run(() => _jitterBuffer.WaitForPacket());
            await StartAudioPlayer();
        }

        private async Task StopAudioPlayer()
        {
            if (_eventDriven)
            {
                _audioPlayer.Stop();
                return;
            }

            await _audioThread.Post(() => _audioPlayer.Stop());
        }

        private async Task StartAudioPlayer()
        {
            if (_eventDriven)
            {
                _audioPlayer.Start();
                return;
            }

            await _audioThread.Post(() => _audioPlayer.Start());
        }

        /// <summary>
        /// Returns the next frame with its owning entry, or the silence frame with a null entry.
        /// The 251st consecutive empty call resets the source; the log equates 250 calls to five
        /// seconds, one call per 20 ms frame.
        /// </summary>
        private async Task<(JitterBufferEntry, short[])> GetAudio()
        {
            if (_jitterBuffer.NumberOfPackets == 0)
            {
                _noPacketsCount++;

                if (_noPacketsCount > 250)
                {
                    _logger.Information("JitterBuffer is empty for 5 seconds, resetting source");

                    _jitterBuffer.ResetSource();
                    
                    // An event-driven player is only stopped here; the PacketsAvailable handler
                    // starts it again.
                    if (_eventDriven)
                    {
                        await StopAudioPlayer();
                    }
                    else
                    {
                        await WaitForPacket();
                    }
                }
            }
            else
            {
                _noPacketsCount = 0;
            }

            var entry = _jitterBuffer.Dequeue();

            if (entry == null)
            {
                return (null, _silence);
            }

            return (entry, entry.DecodedAudio);
        }

        /// <summary>
        /// Plays a frame, then returns its entry to the pool, so an entry is reused only after Play
        /// is done with it. Runs until Dispose cancels the token; errors are logged and rethrown.
        /// </summary>
        private async Task AudioThreadWorker(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var (entry, buffer) = await GetAudio();

                    await _audioPlayer.Play(buffer);

                    if (entry != null)
                    {
                        _jitterBufferEntryPool.Add(entry);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error occured on Audio Playback Thread: " + e.ToString());
                throw;
            }
        }

        private void RtpReceiverWorker()
        {
            try
            {
                Span<byte> packetBuffer = null;

                try
                {
                    packetBuffer = _client.Receive(_buffer);
                }
                catch (SocketException e)
                {
                    // NotSocket means the socket was closed beneath the receive, by Stop, Dispose or
                    // a rebind in Start, so the pass ends and the loop parks until Start.
                    if (e.SocketErrorCode == SocketError.NotSocket)
                    {
                        _logger.Warning("Receive failed with SocketException " + e.Message + " waiting for start");
                    }
                    else
                    {
                        throw;
                    }
                }

                // No packet this pass: block until Start signals, then reset so the next closure
                // parks again.
                if (packetBuffer == null)
                {
                    _ready.WaitOne();
                    _ready.Reset();
                    return;
                }

                // Parse fills the entry's Packet and returns the payload; decoded samples land at
                // matching indexes in DecodedAudio, which must be at least that long.
                var entry = _jitterBufferEntryPool.Get();
                var muLawPayload = _rtpPacketParser.Parse(packetBuffer, entry.Packet);
                var decoded = entry.DecodedAudio;

                for (var i = 0; i < muLawPayload.Length; i++)
                {
                    decoded[i] = _muLawDecoder.MuLawToLinearSample(muLawPayload[i]);
                }

                _jitterBuffer.Enqueue(entry);
            }
            catch (Exception e)
            {
                _logger.Error("Error occured in RTP Receiver Thread: " + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Cancelling first ends the threaded playback loop; closing the client breaks a pending
        /// receive before the thread and buffer are disposed.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                _audioThreadCancellationTokenSource.Cancel();
                _client.Close();
                _rtpReceiverThread.Dispose();
                _jitterBuffer.Dispose();
                _ready.Dispose();
            }
        }

        /// <summary>
        /// Without event-driven playback the player is touched only on the audio thread, so the
        /// call is posted and not awaited, as in Unmute.
        /// </summary>
        public void Mute()
        {
            if (_eventDriven)
            {
                _audioPlayer.Mute();
                return;
            }

            _audioThread.Post(() => _audioPlayer.Mute());
        }

        public void Unmute()
        {
            if(_eventDriven)
            {
                _audioPlayer.Unmute();
                return;
            }

            _audioThread.Post(() => _audioPlayer.Unmute());
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
