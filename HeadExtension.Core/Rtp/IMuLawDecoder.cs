/*
 * Decodes one mu-law byte into a 16-bit linear sample.
 */
namespace HeadExtension.Core.Rtp
{
    public interface IMuLawDecoder
    {
        short MuLawToLinearSample(byte sample);
    }
}
