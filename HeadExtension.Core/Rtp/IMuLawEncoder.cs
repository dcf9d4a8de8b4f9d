/*
 * Encodes one 16-bit linear sample as one mu-law byte.
 */
namespace HeadExtension.Core.Rtp
{
    public interface IMuLawEncoder
    {
        byte LinearToMuLawSample(short sample);
    }
}
