// Stands in for SkiaSharp.Views.Forms' SKCanvasView (not served here): a Forms View that paints
// into an offscreen SkiaSharp raster surface instead of a platform canvas.
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKCanvasView : View
    {
        private readonly object _paintLock = new object();
        private SKSurface _surface;
        private SKImageInfo _surfaceInfo;

        /// <summary>
        /// The view's size, at one pixel per Forms unit.
        /// </summary>
        public SKSize CanvasSize { get; private set; }

        /// <summary>
        /// Paints at once into a surface of CanvasSize; does nothing while the view has no size.
        /// </summary>
        public void InvalidateSurface()
        {
            lock (_paintLock)
            {
                var info = new SKImageInfo((int)CanvasSize.Width, (int)CanvasSize.Height);
                if (info.Width <= 0 || info.Height <= 0)
                {
                    return;
                }

                if (_surface == null || _surfaceInfo.Size != info.Size)
                {
                    _surface?.Dispose();
                    _surface = SKSurface.Create(info);
                    _surfaceInfo = info;
                }

                OnPaintSurface(new SKPaintSurfaceEventArgs(_surface));
                _surface.Canvas.Flush();
            }
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            CanvasSize = new SKSize((float)width, (float)height);
            InvalidateSurface();
        }
    }
}
