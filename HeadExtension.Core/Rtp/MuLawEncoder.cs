namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// G.711 mu-law encoding of 16-bit linear samples.
    /// </summary>
    public class MuLawEncoder : IMuLawEncoder
    {
        private const int Bias = 0x84;
        private const int Clip = 32635;

        public byte LinearToMuLawSample(short sample)
        {
            var linear = (int)sample;
            var sign = 0;

            if (linear < 0)
            {
                sign = 0x80;
                linear = -linear;
            }

            if (linear > Clip)
            {
                linear = Clip;
            }

            linear += Bias;

            // The segment is the position of the highest set bit above bit 7.
            var exponent = 7;
            for (var mask = 0x4000; (linear & mask) == 0 && exponent > 0; mask >>= 1)
            {
                exponent--;
            }

            var mantissa = (linear >> (exponent + 3)) & 0x0F;

            return (byte)~(sign | (exponent << 4) | mantissa);
        }
    }
}
