// Stands in for the radio's RTP audio path: counts the client's G.711 mu-law packets and prints their level,
// and sends a mu-law tone (20 ms, 160 bytes, payload type 0) to the client while a remote talker talks.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HeadExtension.Core.Rtp;

namespace RadioStandIn
{
    public class RtpLink : IDisposable
    {
        private const int _samplesPerPacket = 160;
        private const int _sampleRate = 8000;
        private const int _headerLength = 12;

        private readonly UdpClient _socket;
        private readonly Action<string> _print;
        private readonly object _lock = new object();
        private readonly MuLawDecoder _decoder = new MuLawDecoder();
        private readonly RtpPacketParser _parser = new RtpPacketParser();
        private readonly byte[] _tone = MakeTone(440, 8000);

        // Receive statistics, guarded by _lock.
        private long _received;
        private long _windowPackets;
        private double _windowSquares;
        private long _windowSamples;
        private DateTime _windowStart;
        private DateTime _lastPacket;
        private bool _receiving;

        // Tone sending, guarded by _lock.
        private List<IPEndPoint> _targets = new List<IPEndPoint>();
        private Thread _toneThread;
        private volatile bool _toneRunning;

        public RtpLink(IPAddress address, int port, Action<string> print)
        {
            _print = print;
            _socket = new UdpClient(new IPEndPoint(address, port));
            Port = ((IPEndPoint)_socket.Client.LocalEndPoint).Port;
            new Thread(ReceiveLoop) { IsBackground = true, Name = "rtp-receive" }.Start();
        }

        public int Port { get; }

        private void ReceiveLoop()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] packet;
                try
                {
                    packet = _socket.Receive(ref from);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                Count(packet, from);
            }
        }

        private void Count(byte[] packet, IPEndPoint from)
        {
            if (packet.Length < _headerLength || (packet[0] >> 6) != 2)
            {
                return;
            }
            var payload = _parser.Parse(packet, new RtpPacket());

            lock (_lock)
            {
                var now = DateTime.UtcNow;
                if (!_receiving)
                {
                    _receiving = true;
                    _windowStart = now;
                    _print($"rtp receiving from {from}");
                }
                _received++;
                _windowPackets++;
                _lastPacket = now;
                foreach (var b in payload)
                {
                    double sample = _decoder.MuLawToLinearSample(b);
                    _windowSquares += sample * sample;
                    _windowSamples++;
                }
                if (now - _windowStart >= TimeSpan.FromSeconds(1))
                {
                    PrintWindow(now);
                }
            }
        }

        private void PrintWindow(DateTime now)
        {
            var rms = _windowSamples == 0 ? 0 : Math.Sqrt(_windowSquares / _windowSamples);
            var level = rms < 1 ? -96.0 : 20 * Math.Log10(rms / 32768.0);
            _print($"rtp received {_windowPackets} packets (total {_received}) level {level:F1} dBFS");
            _windowStart = now;
            _windowPackets = 0;
            _windowSquares = 0;
            _windowSamples = 0;
        }

        /// <summary>Called periodically: reports the end of a stream after 500 ms without packets.</summary>
        public void CheckIdle()
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                if (_receiving && now - _lastPacket > TimeSpan.FromMilliseconds(500))
                {
                    if (_windowPackets > 0)
                    {
                        PrintWindow(now);
                    }
                    _receiving = false;
                    _print($"rtp stopped (total {_received} packets)");
                }
            }
        }

        /// <summary>Starts the tone to the given targets, or moves a running tone to them.</summary>
        public void StartTone(List<IPEndPoint> targets)
        {
            lock (_lock)
            {
                _targets = targets;
                if (_toneRunning)
                {
                    return;
                }
                _toneRunning = true;
                _print($"rtp tone start to {string.Join(", ", targets)}");
                _toneThread = new Thread(ToneLoop) { IsBackground = true, Name = "rtp-tone" };
                _toneThread.Start();
            }
        }

        public void StopTone()
        {
            Thread thread;
            lock (_lock)
            {
                if (!_toneRunning)
                {
                    return;
                }
                _toneRunning = false;
                thread = _toneThread;
                _toneThread = null;
            }
            thread.Join();
        }

        private void ToneLoop()
        {
            var random = new Random();
            var rtp = new RtpPacket
            {
                Version = 2,
                PayloadType = PayloadType.PCMU,
                SsrcIdentifier = (uint)random.Next(),
                SequenceNumber = (ushort)random.Next(),
                TimeStamp = (uint)random.Next(),
                Payload = new byte[_samplesPerPacket]
            };
            var toneIndex = 0;
            var sent = 0;
            var clock = Stopwatch.StartNew();

            while (_toneRunning)
            {
                rtp.Marker = sent == 0;
                for (var i = 0; i < _samplesPerPacket; i++)
                {
                    rtp.Payload[i] = _tone[toneIndex];
                    toneIndex = (toneIndex + 1) % _tone.Length;
                }
                var packet = _parser.ToBytes(rtp);

                List<IPEndPoint> targets;
                lock (_lock)
                {
                    targets = _targets;
                }
                foreach (var target in targets)
                {
                    try
                    {
                        _socket.Send(packet, packet.Length, target);
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                }

                sent++;
                rtp.SequenceNumber++;
                rtp.TimeStamp += _samplesPerPacket;
                var wait = sent * 20 - clock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
            }
            _print($"rtp tone stop ({sent} packets sent)");
        }

        private static byte[] MakeTone(double frequency, int samples)
        {
            var encoder = new MuLawEncoder();
            var tone = new byte[samples];
            for (var i = 0; i < samples; i++)
            {
                tone[i] = encoder.LinearToMuLawSample((short)(8000 * Math.Sin(2 * Math.PI * frequency * i / _sampleRate)));
            }
            return tone;
        }

        public void Dispose()
        {
            StopTone();
            _socket.Dispose();
        }
    }
}
