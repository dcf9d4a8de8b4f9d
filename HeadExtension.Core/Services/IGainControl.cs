/*
 * Adjusts the level of 16-bit samples, writing into the same array.
 */
namespace HeadExtension.Core.Services
{
    public interface IGainControl
    {
        void ApplyInPlace(short[] data);
    }
}
