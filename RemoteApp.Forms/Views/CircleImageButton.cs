/*
 * A round button drawn with SkiaSharp: a filled circle with a drop shadow and a centred image that
 * is loaded from a file source while painting. Touch events are checked against the drawn circle.
 * One finger that presses inside is tracked in _currentFingerId. That field drives the pressed
 * look on the next paint, and Command runs when that finger lifts or leaves the circle.
 */
using System;
using System.Windows.Input;
using RemoteApp.Forms.Services;
using RemoteApp.Forms.Views.TouchTracking;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Point = Xamarin.Forms.Point;

namespace RemoteApp.Forms.Views
{
    /// <summary>
    /// Round button with image. A touch that starts inside the circle is tracked and drawn as pressed.
    /// Command is executed when that touch is released or moves outside the circle.
    /// </summary>
    public class CircleImageButton : SKCanvasView
    {
        SKPaint _paint;
        SKPaint _imagePaint;
        SKPaint _pressedMaskPaint;
        int _shadowRadius;
        int _shadowBlur;
        int _shadowOffset;
        bool _initiated;

        private SKImage _skImage;

        private const int _strokeWidth = 2;
        private readonly IImageService _imageService;

        public static readonly BindableProperty PttDownCommandProperty = BindableProperty.Create(
            "Command",
            typeof(ICommand),
            typeof(PushToTalkButton),
            default(ICommand),
            BindingMode.OneWay);

        /// <summary>
        /// Holds the id of the one finger being tracked; null means the button is drawn unpressed
        /// and new presses inside the circle are accepted.
        /// </summary>
        private long? _currentFingerId = default(long?);

        public CircleImageButton()
        {
            // The image service is resolved once here and used by Init to turn a file name into an
            // SKImage.
            _imageService = Services.Injection.Resolve<IImageService>();

            _paint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = SKColor.Parse("FE1844"),
                IsAntialias = true,
            };
            _imagePaint = new SKPaint
            {
                FilterQuality = SKFilterQuality.High,
                IsAntialias = true
            };

            _pressedMaskPaint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = new SKColor(0, 0, 0, 32),
                IsAntialias = true
            };
        }

        /// <summary>
        /// Sizes are converted through DpToPx, which needs CanvasSize, so this runs from
        /// OnPaintSurface; until the first paint _shadowRadius is 0 and the hit circle reaches the
        /// canvas edge.
        /// </summary>
        void Init()
        {
            _shadowRadius = (int)this.DpToPx(6);
            _shadowBlur = (int)this.DpToPx(4);
            _shadowOffset = (int)this.DpToPx(3);

            // Only file sources load an image; any other source leaves _skImage as it was, so no
            // image is drawn at first.
            if (_image is FileImageSource fileImage)
            {
                var file = fileImage.File;
                _skImage = _imageService.Load(file);
            }
        }

        public bool IsInCircle(Point location)
        {
            // Touch locations come in view units while drawing uses canvas pixels, so they are
            // scaled by CanvasSize/Width. For example, with a view 100 wide on a 300 pixel canvas,
            // (50, 5) becomes (150, 15).
            var normalisedLocation = new SKPoint((float)(this.CanvasSize.Width * location.X / this.Width), (float)(this.CanvasSize.Height * location.Y / this.Height));
            var center = new SKPoint(this.CanvasSize.Width / 2, this.CanvasSize.Height / 2);
            // Same radius as the drawn circle, so only the visible disc counts. Continuing the
            // example with a 6 dp shadow radius, 150 - 18 = 132; the point (150, 15) lies 135 from
            // the centre and is outside.
            var radius = this.CanvasSize.Width / 2 - _shadowRadius;

            var distanceX = normalisedLocation.X - center.X;
            var distanceY = normalisedLocation.Y - center.Y;
            float distanceSquared = distanceX * distanceX + distanceY * distanceY;
            float radiusSquared = radius * radius;

            return distanceSquared <= radiusSquared;
        }

        public void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            // Moves inside the circle and events from other fingers do nothing. Comparing an id
            // with a null _currentFingerId is false, so untracked fingers are ignored.
            var isInCircle = IsInCircle(args.Location);
            if (isInCircle && args.Type == TouchActionType.Pressed && !_currentFingerId.HasValue)
            {
                if (args.Type == TouchActionType.Pressed)
                {
                    _currentFingerId = args.Id;
                    InvalidateSurface();
                    return;
                }
            }

            // Sliding the tracked finger out of the circle fires Command and clears tracking. Its
            // later release then no longer matches and cannot fire again.
            if (!isInCircle && args.Type == TouchActionType.Moved)
            {
                if (_currentFingerId == args.Id)
                {
                    Command?.Execute(null);
                    _currentFingerId = default(long?);
                    InvalidateSurface();
                }
            }

            // Release fires wherever the finger lifts, as long as it is still the tracked finger.
            if (args.Type == TouchActionType.Released)
            {
                if (args.Id == _currentFingerId)
                {
                    Command?.Execute(null);
                    _currentFingerId = default(long?);
                    InvalidateSurface();
                }
            }
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            base.OnPaintSurface(e);

            // _initiated is never set, so Init runs on every paint and reloads
            // the image each time.
            if (!_initiated)
            {
                Init();
            }

            var radius = this.CanvasSize.Width / 2;
            var canvas = e.Surface.Canvas;
            canvas.Clear();

            DrawCircle(canvas, radius);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
        }

        /// <summary>
        /// Source only stores the value. The image is read from it in Init during the next paint.
        /// </summary>
        private ImageSource _image;
        /// <summary>
        /// The lambda copies the new bound value into Source.
        /// </summary>
        public static readonly BindableProperty SourceProperty = Bindings.Create<CircleImageButton, ImageSource>(nameof(Source),
            (control, oldValue, newValue) => control.Source = newValue);

        public ImageSource Source
        {
            get => _image;
            set => _image = value;
        }

        public static readonly BindableProperty CircleColorProperty = Bindings.Create<CircleImageButton, Xamarin.Forms.Color>(nameof(CircleColor),
            (control, oldValue, newValue) => control.CircleColor = newValue);

        public Xamarin.Forms.Color CircleColor
        {
            // The colour lives in _paint rather than the bindable store, so the fill starts as the
            // colour set in the constructor.
            get => _paint.Color.ToFormsColor();
            set => _paint.Color = value.ToSKColor();
        }

        /// <summary>
        /// Обработчик нажатия на кнопку
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            "Command",
            typeof(ICommand),
            typeof(CircleImageButton),
            default(ICommand),
            BindingMode.OneWay);

        /// <summary>
        /// Обработчик нажатия на кнопку
        /// </summary>
        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        void DrawCircle(SKCanvas canvas, double radius)
        {
            // The matrix is saved so the translation below can be undone at the end; without that,
            // each paint would shift the origin further.
            var totalMatrix = canvas.TotalMatrix;

            var shadowColor = new SKColor(0, 0, 0, 77);
            // The shadow drops 3 dp below an unpressed button and sits directly under a pressed
            // one, so the button looks pushed in.
            var offset = _currentFingerId == null ? _shadowOffset : 0;
            // A new drop-shadow filter is built on every paint, because the offset depends on the
            // pressed state; the previous one is released once the new one is set.
            var previousFilter = _paint.ImageFilter;
            _paint.ImageFilter = SKImageFilter.CreateDropShadow(0, offset, _shadowBlur, _shadowBlur, shadowColor, SKDropShadowImageFilterShadowMode.DrawShadowAndForeground);
            previousFilter?.Dispose();

            canvas.Translate(this.CanvasSize.Width / 2, this.CanvasSize.Height / 2);

            var downScaledRadius = (float)radius - _shadowRadius;
            canvas.DrawCircle(0, 0, downScaledRadius, _paint);

            if (_currentFingerId != null)
            {
                // The 32-alpha black fill darkens the circle while a finger is tracked.
                canvas.DrawCircle(0, 0, downScaledRadius, _pressedMaskPaint);
            }

            // The image fits the circle minus 8 dp on each side. With 3 pixels per dp and a 132
            // pixel radius, that is 264 - 48 = 216 pixels square, centred on the origin.
            var size = downScaledRadius * 2 - DpToPx(16); // analogue to padding: 8;

            var width = size;
            var height = size;
            var destinationRect = new SKRect(-width / 2, -height / 2, width / 2, height / 2);

            if (_skImage != null)
            {
                canvas.DrawImage(_skImage, destinationRect, _imagePaint);
            }

            canvas.SetMatrix(totalMatrix);
        }

        private float DpToPx(float densityIndependentPixels)
        {
            // This is the ratio of canvas pixels to view units, the same scale IsInCircle applies
            // to touch points.
            var pixelsPerDip = this.CanvasSize.Width / this.Width;
            var sizeInPixels = densityIndependentPixels * pixelsPerDip;

            return (float)sizeInPixels;
        }
    }
}
