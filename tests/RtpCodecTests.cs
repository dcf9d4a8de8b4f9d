/*
 * Checks RtpPacketParser and the mu-law codec on their own, with no sockets. Header serialisation
 * is compared byte for byte, Parse is checked as the inverse of ToBytes at the lowest and highest
 * field values, and a packet built by hand covers a header extension and padding. The codec tests
 * pin G.711 reference values, clipping at the ends of the 16-bit range and the round-trip error
 * bound, and the last test drives AutomaticGainControl through loud, quiet and spiking input.
 */
using System;
using HeadExtension.Core.Rtp;
using HeadExtension.Core.Services;
using Xunit;

namespace HeadExtension.Tests
{
    public class RtpCodecTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so these objects are not shared
        /// between tests.
        /// </summary>
        private readonly RtpPacketParser _parser = new RtpPacketParser();
        private readonly MuLawEncoder _encoder = new MuLawEncoder();
        private readonly MuLawDecoder _decoder = new MuLawDecoder();

        [Fact]
        public void ToBytes_WritesTheHeaderInNetworkOrder()
        {
            // Every header field gets a distinct value, so a misplaced or byte-swapped field
            // changes the output.
            var bytes = _parser.ToBytes(new RtpPacket
            {
                Version = 2,
                CsrcCount = 1,
                Marker = true,
                PayloadType = PayloadType.PCMU,
                SequenceNumber = 0x1234,
                TimeStamp = 0x01020304,
                SsrcIdentifier = 0xA1B2C3D4,
                CsrcIdentifiers = new uint[] { 0x0A0B0C0D },
                Payload = new byte[] { 0xFF, 0x7F },
            });

            Assert.Equal(new byte[]
            {
                0x81, 0x80, 0x12, 0x34, 0x01, 0x02, 0x03, 0x04, 0xA1, 0xB2, 0xC3, 0xD4,
                0x0A, 0x0B, 0x0C, 0x0D, 0xFF, 0x7F,
            }, bytes);
        }

        [Theory]
        [InlineData(false, 0, (ushort)0, 0u)]
        [InlineData(true, 3, (ushort)65535, 4294967295u)]
        public void Parse_ReadsBackWhatToBytesWrote(bool marker, int csrcCount, ushort sequenceNumber, uint timeStamp)
        {
            var csrcs = new uint[csrcCount];
            for (var i = 0; i < csrcCount; i++)
            {
                // Gives distinct identifiers, for example 0x11111111, 0x22222222 and 0x33333333
                // when there are three.
                csrcs[i] = 0x11111111u * (uint)(i + 1);
            }
            var payload = new byte[160];
            // The fixed seed gives the same 160 payload bytes on every run.
            new Random(1).NextBytes(payload);

            var bytes = _parser.ToBytes(new RtpPacket
            {
                Version = 2,
                CsrcCount = csrcCount,
                Marker = marker,
                PayloadType = PayloadType.PCMU,
                SequenceNumber = sequenceNumber,
                TimeStamp = timeStamp,
                SsrcIdentifier = 0xDEADBEEF,
                CsrcIdentifiers = csrcs,
                Payload = payload,
            });
            var parsed = new RtpPacket();
            // Parse fills the given packet's fields and returns the payload separately.
            var parsedPayload = _parser.Parse(bytes, parsed);

            Assert.Equal(2, parsed.Version);
            Assert.False(parsed.Padding);
            Assert.False(parsed.ExtensionPresent);
            Assert.Equal(marker, parsed.Marker);
            Assert.Equal(PayloadType.PCMU, parsed.PayloadType);
            Assert.Equal(sequenceNumber, parsed.SequenceNumber);
            Assert.Equal(timeStamp, parsed.TimeStamp);
            Assert.Equal(0xDEADBEEF, parsed.SsrcIdentifier);
            Assert.Equal(csrcCount, parsed.CsrcCount);
            Assert.Equal(csrcs, parsed.CsrcIdentifiers);
            Assert.Equal(payload, parsedPayload.ToArray());
        }

        [Fact]
        public void Parse_SkipsTheHeaderExtensionAndCutsThePadding()
        {
            var bytes = new byte[]
            {
                0xB0, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x07,
                0xBE, 0xDE, 0x00, 0x01, 0x01, 0x02, 0x03, 0x04,
                0x55, 0x66,
                0x00, 0x02,
            };

            // Parse must step over the extension block and drop the padding counted at the end,
            // leaving only the two payload bytes.
            var payload = _parser.Parse(bytes, new RtpPacket());

            Assert.Equal(new byte[] { 0x55, 0x66 }, payload.ToArray());
        }

        [Theory]
        [InlineData(0x00, -32124)]
        [InlineData(0x01, -31100)]
        [InlineData(0x70, -120)]
        [InlineData(0x7F, 0)]
        [InlineData(0x80, 32124)]
        [InlineData(0xF0, 120)]
        [InlineData(0xFF, 0)]
        public void Decoder_GivesTheG711Values(byte code, short linear)
        {
            Assert.Equal(linear, _decoder.MuLawToLinearSample(code));
        }

        [Theory]
        [InlineData(0, 0xFF)]
        [InlineData(-1, 0x7F)]
        [InlineData(32124, 0x80)]
        [InlineData(-31100, 0x01)]
        [InlineData(32635, 0x80)]
        [InlineData(32767, 0x80)]
        [InlineData(-32768, 0x00)]
        public void Encoder_GivesTheG711CodesAndClips(short linear, byte code)
        {
            Assert.Equal(code, _encoder.LinearToMuLawSample(linear));
        }

        [Fact]
        public void EncodeThenDecode_StaysWithinHalfAQuantisationStep()
        {
            // The loop stops at ±32635, the largest magnitude before clipping, so the bound is
            // never tested on clipped input.
            for (var linear = -32635; linear <= 32635; linear++)
            {
                var decoded = _decoder.MuLawToLinearSample(_encoder.LinearToMuLawSample((short)linear));

                // A segment of biased values from 2^(e+7) has steps of 2^(e+3), so the error is at
                // most 2^(e+2), which is at most (|x| + 132) / 32.
                Assert.True(Math.Abs(decoded - linear) <= (Math.Abs(linear) + 132) / 32 + 1, $"{linear} -> {decoded}");
            }
        }

        [Fact]
        public void GainControl_NeverAttenuatesAndSaturatesInsteadOfWrapping()
        {
            var gainControl = new AutomaticGainControl();
            var loud = Packet(30000);
            // A new control given loud input must leave it unchanged on every one of 100 passes,
            // so the gain never drops below 1.
            for (var i = 0; i < 100; i++)
            {
                var data = (short[])loud.Clone();
                gainControl.ApplyInPlace(data);
                Assert.Equal(loud, data);
            }

            // A long quiet stretch raises the gain well above 1.
            for (var i = 0; i < 1000; i++)
            {
                gainControl.ApplyInPlace(Packet(100));
            }
            var quiet = Packet(100);
            gainControl.ApplyInPlace(quiet);
            // Over 1000 from an input of 100 means a gain above 10.
            Assert.True(quiet[0] > 1000);

            var spike = Packet(100);
            spike[0] = 5000;
            spike[1] = -5000;
            gainControl.ApplyInPlace(spike);
            Assert.Equal(short.MaxValue, spike[0]);
            // At that gain ±5000 would overflow a short, so the results must clamp to the limits
            // rather than wrap to the opposite sign.
            Assert.Equal(short.MinValue, spike[1]);
        }

        /// <summary>
        /// Alternates plus and minus the amplitude over 160 samples, giving a square wave with that
        /// peak and a mean of zero.
        /// </summary>
        private static short[] Packet(short amplitude)
        {
            var data = new short[160];
            for (var i = 0; i < data.Length; i++)
            {
                data[i] = (short)(i % 2 == 0 ? amplitude : -amplitude);
            }
            return data;
        }
    }
}
