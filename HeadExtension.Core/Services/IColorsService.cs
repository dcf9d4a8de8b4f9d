using System.Drawing;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The app's palette, as light and dark pairs per call state.
    /// </summary>
    public interface IColorsService
    {
        Color LightGrey { get; }
        Color DarkGrey { get; }
        Color LightBlue { get; }
        Color DarkBlue { get; }
        Color LightRed { get; }
        Color DarkRed { get; }
        Color LightGreen { get; }
        Color DarkGreen { get; }
    }
}
