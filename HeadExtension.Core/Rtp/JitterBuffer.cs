using System;
using System.Collections.Generic;
using System.Threading;

namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// Queues received packets of one stream (one SSRC) in sequence-number order. A packet of
    /// another SSRC starts a new stream and drops what was queued of the old one; a packet at or
    /// before one already dequeued, or already queued, is dropped.
    /// </summary>
    public class JitterBuffer : IDisposable
    {
        private readonly object _lock = new object();
        private readonly List<JitterBufferEntry> _entries = new List<JitterBufferEntry>();
        private readonly ManualResetEventSlim _notEmpty = new ManualResetEventSlim(false);
        private uint? _source;
        private ushort? _lastDequeued;
        private bool _ranEmpty = true;

        /// <summary>
        /// Raised on the enqueuing thread by the first packet after a Dequeue found the buffer
        /// empty (or the first packet ever).
        /// </summary>
        public event EventHandler PacketsAvailable;

        public int NumberOfPackets
        {
            get
            {
                lock (_lock)
                {
                    return _entries.Count;
                }
            }
        }

        public void Enqueue(JitterBufferEntry entry)
        {
            var sequenceNumber = entry.Packet.SequenceNumber;
            var raise = false;

            lock (_lock)
            {
                if (_source != entry.Packet.SsrcIdentifier)
                {
                    _entries.Clear();
                    _source = entry.Packet.SsrcIdentifier;
                    _lastDequeued = null;
                }
                else if (_lastDequeued.HasValue && Distance(_lastDequeued.Value, sequenceNumber) <= 0)
                {
                    return;
                }

                // Sequence numbers wrap, so order is by the signed 16-bit distance, searched from
                // the end where an in-order packet belongs.
                var index = _entries.Count;
                while (index > 0)
                {
                    var distance = Distance(_entries[index - 1].Packet.SequenceNumber, sequenceNumber);
                    if (distance == 0)
                    {
                        return;
                    }
                    if (distance > 0)
                    {
                        break;
                    }
                    index--;
                }

                _entries.Insert(index, entry);
                _notEmpty.Set();
                raise = _ranEmpty;
                _ranEmpty = false;
            }

            if (raise)
            {
                PacketsAvailable?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns the queued entry with the lowest sequence number, or null when none is queued.
        /// </summary>
        public JitterBufferEntry Dequeue()
        {
            lock (_lock)
            {
                if (_entries.Count == 0)
                {
                    _ranEmpty = true;
                    return null;
                }

                var entry = _entries[0];
                _entries.RemoveAt(0);
                _lastDequeued = entry.Packet.SequenceNumber;

                if (_entries.Count == 0)
                {
                    _notEmpty.Reset();
                }

                return entry;
            }
        }

        /// <summary>
        /// Blocks until at least one entry is queued.
        /// </summary>
        public void WaitForPacket()
        {
            _notEmpty.Wait();
        }

        /// <summary>
        /// Forgets the stream, so the next packet starts one whatever its SSRC and sequence
        /// number.
        /// </summary>
        public void ResetSource()
        {
            lock (_lock)
            {
                _source = null;
                _lastDequeued = null;
            }
        }

        private static int Distance(ushort from, ushort to)
        {
            return (short)(to - from);
        }

        public void Dispose()
        {
            // Set first so a thread blocked in WaitForPacket is released.
            _notEmpty.Set();
            _notEmpty.Dispose();
        }
    }
}
