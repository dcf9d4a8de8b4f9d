/*
 * Tests JitterBuffer directly with bare entries that carry only a sequence number and an SSRC. The
 * tests cover ordering by sequence number across the 16-bit wrap, dropping duplicates and late
 * packets, resetting on ResetSource or a new SSRC, the PacketsAvailable event and the blocking
 * WaitForPacket.
 */
using System.Linq;
using System.Threading.Tasks;
using HeadExtension.Core.Rtp;
using Xunit;

namespace HeadExtension.Tests
{
    public class RtpJitterBufferTests
    {
        private readonly JitterBuffer _buffer = new JitterBuffer();

        [Theory]
        [InlineData(new ushort[] { 3, 1, 2 }, new ushort[] { 1, 2, 3 })]
        [InlineData(new ushort[] { 0, 65535, 1 }, new ushort[] { 65535, 0, 1 })]
        [InlineData(new ushort[] { 5, 6, 5, 4 }, new ushort[] { 4, 5, 6 })]
        public void Dequeue_GivesSequenceOrderWithoutDuplicatesThenNull(ushort[] arriving, ushort[] expected)
        {
            foreach (var sequenceNumber in arriving)
            {
                _buffer.Enqueue(Entry(sequenceNumber));
            }

            // Dequeues exactly as many times as there are expected numbers; the null check after
            // it shows nothing else remains.
            var dequeued = expected.Select(_ => _buffer.Dequeue().Packet.SequenceNumber).ToArray();

            Assert.Equal(expected, dequeued);
            Assert.Null(_buffer.Dequeue());
        }

        [Fact]
        public void Enqueue_DropsLatePacketsUntilTheSourceIsResetOrChanges()
        {
            _buffer.Enqueue(Entry(100));
            _buffer.Enqueue(Entry(101));
            _buffer.Dequeue();

            _buffer.Enqueue(Entry(100));
            _buffer.Enqueue(Entry(99));
            // Once 100 has been dequeued, both 100 and 99 are late and are dropped, leaving only
            // 101.
            Assert.Equal(1, _buffer.NumberOfPackets);

            _buffer.Dequeue();
            _buffer.ResetSource();
            _buffer.Enqueue(Entry(5));
            // ResetSource forgets the last number played, so 5, far behind 101, is taken.
            Assert.Equal(5, _buffer.Dequeue().Packet.SequenceNumber);

            // Another SSRC is a new stream: it is taken, and what was queued of the old one goes.
            _buffer.Enqueue(Entry(6));
            _buffer.Enqueue(Entry(0, ssrc: 2));
            // Sequence number 0 would be late for SSRC 1 but is fresh for SSRC 2.
            Assert.Equal(1, _buffer.NumberOfPackets);
            Assert.Equal(2u, _buffer.Dequeue().Packet.SsrcIdentifier);
        }

        [Fact]
        public void PacketsAvailable_IsRaisedByThePacketAfterTheBufferRanEmpty()
        {
            var raised = 0;
            _buffer.PacketsAvailable += (s, e) => raised++;

            _buffer.Enqueue(Entry(1));
            _buffer.Enqueue(Entry(2));
            // Only an enqueue into an empty buffer raises the event; the second enqueue finds it
            // non-empty.
            Assert.Equal(1, raised);

            _buffer.Dequeue();
            _buffer.Dequeue();
            Assert.Null(_buffer.Dequeue());
            _buffer.Enqueue(Entry(3));
            // The null dequeue proves the buffer ran empty, so the next Enqueue raises the event
            // again.
            Assert.Equal(2, raised);
        }

        [Fact]
        public async Task WaitForPacket_BlocksUntilAPacketIsQueued()
        {
            var waiting = Task.Run(() => _buffer.WaitForPacket());
            await Task.Delay(50);
            Assert.False(waiting.IsCompleted);

            _buffer.Enqueue(Entry(1));

            // WhenAny returns the waiting task only if it finishes within 2 s, so a missed wake-up
            // fails instead of hanging.
            Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(2000)));
        }

        private static JitterBufferEntry Entry(ushort sequenceNumber, uint ssrc = 1)
        {
            // Each entry gets new default settings; only the packet's fields matter here.
            var entry = new JitterBufferEntry(new RtpAudioSettings());
            entry.Packet.SequenceNumber = sequenceNumber;
            entry.Packet.SsrcIdentifier = ssrc;
            return entry;
        }
    }
}
