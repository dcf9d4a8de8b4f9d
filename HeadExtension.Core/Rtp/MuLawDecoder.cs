/*
 * Expands a mu-law byte to a 16-bit linear sample by inverting its bits and rebuilding the
 * magnitude from exponent and mantissa.
 */
namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// G.711 mu-law decoding to 16-bit linear samples.
    /// </summary>
    public class MuLawDecoder : IMuLawDecoder
    {
        private const int Bias = 0x84;

        public short MuLawToLinearSample(byte sample)
        {
            var code = ~sample & 0xFF;
            var exponent = (code >> 4) & 0x07;
            var mantissa = code & 0x0F;
            // Byte 0x00 gives code 0xFF, exponent 7, mantissa 15: (252 << 7) - 132 = 32124, then
            // negated.
            var magnitude = (((mantissa << 3) + Bias) << exponent) - Bias;

            return (short)((code & 0x80) != 0 ? -magnitude : magnitude);
        }
    }
}
