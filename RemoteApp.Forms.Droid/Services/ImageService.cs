/*
 * Loads a drawable by its resource name as a SkiaSharp image: the name is resolved to an id in the
 * app package, decoded as an Android bitmap, then converted.
 */
using Android.Content;
using Android.Graphics;
using RemoteApp.Forms.Services;
using SkiaSharp.Views.Android;

namespace RemoteApp.Forms.Droid.Services
{
    public class ImageService : IImageService
    {
        private readonly Context _context;

        public ImageService(Context context)
        {
            _context = context;
        }

        public SkiaSharp.SKImage Load(string name)
        {
            return BitmapFactory.DecodeResource(_context.Resources, _context.Resources.GetIdentifier(name, "drawable", _context.PackageName)).ToSKImage();
        }
    }
}
