namespace RemoteApp.Forms.Services
{
    public interface IImageService
    {
        /// <summary>
        /// Loads the platform's image of that resource name.
        /// </summary>
        SkiaSharp.SKImage Load(string name);
    }
}
