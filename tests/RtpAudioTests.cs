/*
 * Runs the RTP audio path end to end over real UDP sockets, with doubles for the microphone, the
 * speaker and the gain. A sender and a receiver are built from the core classes and joined in an
 * RtpAudio whose remote port is set to the receiver's own local port, so the client hears itself.
 * RampRecorder supplies the same 160-sample ramp every 20 ms, and RecordingPlayer keeps each
 * buffer that has sound in it. The first test then compares the played audio with the ramp after a
 * mu-law round trip. The other tests pin how UdpSocketClient acts on a taken port and on Close,
 * and how RtpReceiver acts on a socket that fails with NotSocket after Close.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using HeadExtension.Core.Rtp;
using HeadExtension.Core.Services;
using Serilog.Core;
using Xunit;

namespace HeadExtension.Tests
{
    public class RtpAudioTests
    {
        /// <summary>
        /// Bound for the WaitAsync calls, so a hang fails the test instead of blocking it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        [Fact]
        public async Task MicrophoneSentToTheOwnPort_IsPlayedOnlyWhileUnmutedAndAgainAfterARestart()
        {
            var settings = new RtpAudioSettings();
            var recorder = new RampRecorder();
            var player = new RecordingPlayer();
            var sender = new RtpSender(new UdpSocketClient(), new RepeatingThread(), recorder, new MuLawEncoder(),
                Logger.None, new RtpPacketParser(), new ManualResetEventSlimWrapper(), settings, new NoGain());
            var receiver = new RtpReceiver(new UdpSocketClient(), new RepeatingThread(), new AsyncThread(), player,
                new RtpPacketParser(), new MuLawDecoder(), new JitterBuffer(), settings,
                new MemoryPool<JitterBufferEntry>(() => new JitterBufferEntry(settings)), Logger.None);
            var audio = new RtpAudio(sender, receiver, new FakeRadio());

            try
            {
                // As at activation: the radio's port is not known yet, so only the receiver starts.
                await audio.Start().WaitAsync(Timeout);

                // The radio announces its port; here the "radio" is this client's own receiver.
                audio.RemotePort = int.Parse(audio.GetLocalPort());
                await audio.Start().WaitAsync(Timeout);

                await Task.Delay(200);
                // The player keeps only non-silent buffers, so an empty queue after 200 ms shows
                // that no sound was played before Unmute.
                Assert.Empty(player.Played);

                audio.Unmute();
                // Waits for the first buffer with any non-zero sample; silent buffers never
                // complete this task.
                var played = await player.FirstSound.Task.WaitAsync(Timeout);

                var encoder = new MuLawEncoder();
                var decoder = new MuLawDecoder();
                // The codec is lossy and NoGain leaves the microphone samples untouched, so the
                // expected output is the ramp after one mu-law encode and decode.
                var expected = RampRecorder.Ramp.Select(s => decoder.MuLawToLinearSample(encoder.LinearToMuLawSample(s)));
                Assert.Equal(expected, played);

                // Stopped at deactivation and started again at the next activation.
                audio.Stop();
                await Task.Delay(100);
                // The pause gives the stopped threads time to end; ListenAgain swaps in a fresh
                // completion source, so the next await sees only sound played after the restart.
                player.ListenAgain();
                await audio.Start().WaitAsync(Timeout);
                Assert.Equal(expected, await player.FirstSound.Task.WaitAsync(Timeout));
            }
            finally
            {
                // Disposed in finally so the sockets and threads are released even when an
                // assertion fails.
                sender.Dispose();
                receiver.Dispose();
            }
        }

        [Fact]
        public void Start_OnAPortInUse_ThrowsUdpClientException()
        {
            using var taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 0 lets the OS pick a free port, which this socket holds for the whole test.
            taken.Bind(new IPEndPoint(IPAddress.Any, 0));
            var client = new UdpSocketClient();

            // The client must wrap the SocketException in its own exception and keep it reachable
            // with the original error code.
            var e = Assert.Throws<UdpClientException>(() => client.Start(((IPEndPoint)taken.LocalEndPoint).Port));
            Assert.Equal(SocketError.AddressAlreadyInUse, e.SocketException.SocketErrorCode);
        }

        [Fact]
        public async Task Close_ReleasesABlockedReceiveWithNothing()
        {
            var client = new UdpSocketClient();
            client.Start();
            // Receive blocks, so it runs on a pool thread; a Span cannot be a task result, so only
            // its length is returned.
            var receiving = Task.Run(() => client.Receive(new byte[256]).Length);
            await Task.Delay(100);
            // With nothing sent, the receive must still be blocked after 100 ms.
            Assert.False(receiving.IsCompleted);

            client.Close();

            // Close ends the blocked receive with an empty result instead of an exception, and
            // after Close, Send reports failure by returning false.
            Assert.Equal(0, await receiving.WaitAsync(Timeout));
            Assert.False(client.Send(new byte[] { 1 }));
        }

        [Fact]
        public async Task StopKeepsThePortClosedWhenTheSocketReportsNotSocket_UntilTheNextStart()
        {
            var settings = new RtpAudioSettings();
            var client = new NotSocketAfterCloseClient();
            var receiver = new RtpReceiver(client, new RepeatingThread(), new AsyncThread(), new RecordingPlayer(),
                new RtpPacketParser(), new MuLawDecoder(), new JitterBuffer(), settings,
                new MemoryPool<JitterBufferEntry>(() => new JitterBufferEntry(settings)), Logger.None);

            // The returned task is discarded; the fake ignores the port it is given.
            _ = receiver.Start(5000);
            receiver.Stop();
            await Task.Delay(200);
            // Stop closes the fake, so its Receive throws NotSocket; a count still at one after
            // 200 ms means the receiver did not reopen the socket on that error.
            Assert.Equal(1, client.Starts);

            _ = receiver.Start(5000);
            // An explicit Start opens it again, and the count rises before Start returns.
            Assert.Equal(2, client.Starts);
            receiver.Dispose();
        }

        /// <summary>
        /// A socket whose receive blocks until Close, then fails with NotSocket, as the phone's does.
        /// </summary>
        private class NotSocketAfterCloseClient : IUdpClient
        {
            /// <summary>
            /// Set by Close and cleared by Start, so each Start re-arms a Receive that blocks until
            /// the next Close.
            /// </summary>
            private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();
            /// <summary>
            /// A field rather than a property, because Interlocked.Increment needs a ref.
            /// </summary>
            public int Starts;

            public void Start(int port)
            {
                Interlocked.Increment(ref Starts);
                _closed.Reset();
            }

            public void Start() => Start(0);
            public void Connect(string address, int port) { }
            public bool Send(byte[] packet) => false;
            public void Close() => _closed.Set();

            public Span<byte> Receive(byte[] buffer)
            {
                _closed.Wait();
                // After Close the receive throws instead of returning, which is the case the
                // receiver's Stop must handle without reopening.
                throw new SocketException((int)SocketError.NotSocket);
            }
        }

        private class RampRecorder : IAudioRecorder
        {
            /// <summary>
            /// 160 samples rising by 400 from -32000 to 31600, covering nearly the whole 16-bit
            /// range and so most mu-law segments.
            /// </summary>
            public static readonly short[] Ramp = Enumerable.Range(0, 160).Select(i => (short)(i * 400 - 32000)).ToArray();

            public bool IsEventDriven => false;
            public void RegisterAudioCallback(Action<short[]> audioCallback) => throw new NotSupportedException();
            public void Start() { }
            public void Mute() { }
            public void Unmute() { }

            /// <summary>
            /// Each call takes at least 20 ms and copies the same ramp; the buffer must hold at
            /// least 160 samples or CopyTo throws.
            /// </summary>
            public void Read(short[] buffer)
            {
                Thread.Sleep(20);
                Ramp.CopyTo(buffer, 0);
            }
        }

        private class RecordingPlayer : IAudioPlayer
        {
            public ConcurrentQueue<short[]> Played { get; } = new ConcurrentQueue<short[]>();
            /// <summary>
            /// RunContinuationsAsynchronously keeps the awaiting test from resuming on the player's
            /// thread inside Play.
            /// </summary>
            public TaskCompletionSource<short[]> FirstSound { get; private set; } = NewSound();

            public void ListenAgain() => FirstSound = NewSound();

            private static TaskCompletionSource<short[]> NewSound() => new TaskCompletionSource<short[]>(TaskCreationOptions.RunContinuationsAsynchronously);

            public bool IsEventDriven => false;
            public void RegisterAudioCallback(Func<(short[] buffer, Action<JitterBufferEntry> returnfunc, JitterBufferEntry entry)> audioCallback) => throw new NotSupportedException();
            public void Start() { }
            public void Stop() { }
            public void Mute() { }
            public void Unmute() { }

            public async Task Play(short[] data)
            {
                // The entry goes back to the pool after Play, so the samples are copied.
                if (data.Any(s => s != 0))
                {
                    var copy = (short[])data.Clone();
                    Played.Enqueue(copy);
                    // TrySetResult makes the first buffer after each ListenAgain the result; later
                    // buffers are only queued.
                    FirstSound.TrySetResult(copy);
                }
                await Task.Delay(10);
            }
        }

        private class NoGain : IGainControl
        {
            /// <summary>
            /// Leaves the samples as they are, so the played audio depends only on the codec.
            /// </summary>
            public void ApplyInPlace(short[] data) { }
        }
    }
}
