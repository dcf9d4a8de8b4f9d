using System;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace RemoteApp.Forms.Views
{
    /// <summary>
    /// Skia canvas view that fills with a base color and, while AnimationOn is true, draws four
    /// growing, fading rings in the animation color. A background loop advances a shared phase
    /// through 0 to 1000 every 33 ms, finishing one cycle in 3 seconds, and invalidates the surface
    /// after each step. Each paint draws rings at the phase and at offsets of 250, 500 and 750, so
    /// the rings stay evenly staggered. The rings are centered horizontally, CenterY dp above the
    /// bottom edge.
    /// </summary>
    public class TransmittingBar : SKCanvasView
    {
        readonly SKPaint _circlePaint;

        private CancellationTokenSource _cancellationTokenSource;
        private Task _animatorTask;

        private bool _animationOn;
        private SKColor _animationColor;
        private SKColor _baseColor;
        private float _animationValue;

        public TransmittingBar()
        {
            _circlePaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                IsAntialias = true
            };
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            base.OnPaintSurface(e);

            var canvas = e.Surface.Canvas;

            // The Src blend replaces the previous frame instead of blending over it, which clears
            // the old rings.
            canvas.DrawColor(_baseColor, SKBlendMode.Src);

            if (!_animationOn)
            {
                return;
            }

            AnimateCircle(canvas, _animationValue);
            
            // Offsets wrap past 1000. For example, phase 900 plus 250 gives 1150, which becomes
            // 150.
            var animationValue = ShiftAnimation(250);
            AnimateCircle(canvas, animationValue);

            animationValue = ShiftAnimation(500);
            AnimateCircle(canvas, animationValue);

            animationValue = ShiftAnimation(750);
            AnimateCircle(canvas, animationValue);
        }

        private float ShiftAnimation(float amount)
        {
            var result = _animationValue + amount;
            // A result of exactly 1000 is kept and draws a fully transparent ring at maximum size.
            if (result > 1000)
            {
                result -= 1000;
            }
            return result;
        }

        private void AnimateCircle(SKCanvas canvas, float animationValue)
        {
            // Rings grow from 100 dp to half the canvas width plus 20 dp, strokes widen from 3 to
            // 20 dp, and alpha falls from 204 at 0 to 0 at 1000.
            var maxRadius = (CanvasSize.Width / 2f) + DpToPx(20);
            // Example: at phase 500 on a view 200 dp wide, the radius is halfway between 100 dp
            // and 120 dp, which is 110 dp.
            var radius = GetAnimationValue((DpToPx(200) / 2f), maxRadius , animationValue);
            var strokeWidth = GetAnimationValue(DpToPx(3), DpToPx(20), animationValue);
            var alpha = GetAnimationValue(51, 255, animationValue);
            DrawCircle(canvas, radius, strokeWidth, _circlePaint, (byte)(255-alpha));
        }

        public static readonly BindableProperty AnimationOnProperty =
            Bindings.Create<TransmittingBar, bool>(nameof(AnimationOn), (control, oldValue, newValue) => { control.AnimationOn = newValue; });
        public bool AnimationOn
        {
            get => _animationOn;
            set
            {
                _animationOn = value;
                // Turning on resets the phase to 0 and starts a loop. Turning off cancels the
                // token, and the loop ends after its current delay. The next paint then draws only
                // the base color.
                if (_animationOn)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                    _animatorTask = Animate(_cancellationTokenSource.Token);
                }
                else
                {
                    _cancellationTokenSource?.Cancel();
                }
            }
        }

        async Task Animate(CancellationToken cancellationToken)
        {
            _animationValue = 0;
            int millis = 33;
            float millisToDisplayAnimation = 3000;//3 seconds per display animation
            // 1000 divided by 3000 is about 0.333 phase units per ms. Each 33 ms tick therefore
            // adds about 11, so one cycle takes about 91 ticks.
            var animationValuePerMillisecond = (1000.0f / millisToDisplayAnimation);
            Console.WriteLine($"animationValuePerMillisecond {animationValuePerMillisecond}");
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(millis);

                _animationValue += animationValuePerMillisecond * millis;
                // Keeps the phase at or above 0 and below 1000.
                _animationValue %= 1000;
                InvalidateSurface();
            }

        }

        /// <summary>
        /// Linear interpolation: phase 0 gives min and phase 1000 gives max. For example, min 3,
        /// max 20 and phase 500 give 11.5.
        /// </summary>
        private float GetAnimationValue(float min, float max, float animationValue)
        {
            //0 max 1000
            float offset;

            var range = max - min;
            offset = animationValue * range / 1000;

            return min + offset;
        }

        public static readonly BindableProperty AnimationColorProperty =
    Bindings.Create<TransmittingBar, System.Drawing.Color>(nameof(AnimationColor), (control, oldValue, newValue) => control.AnimationColor = newValue);
        public System.Drawing.Color AnimationColor
        {
            get => _animationColor.ToFormsColor();
            set
            {
                // Assignment converts the System.Drawing color to a Forms Color, which is then
                // converted to a Skia color for painting.
                Color color = value;
                _animationColor = color.ToSKColor();
                InvalidateSurface();
            }
        }

        public static readonly BindableProperty BaseColorProperty =
            Bindings.Create<TransmittingBar, System.Drawing.Color>(nameof(BaseColor), (control, oldValue, newValue) => control.BaseColor = newValue);

        public System.Drawing.Color BaseColor
        {
            get => _baseColor.ToFormsColor();
            set
            {
                Color color = value;
                _baseColor = color.ToSKColor();
                InvalidateSurface();
            }
        }

        void DrawCircle(SKCanvas canvas, float radius, float width, SKPaint paint, byte alpha)
        {
            // The matrix is captured before the translate and restored after drawing, so each ring
            // is placed from the original origin.
            var totalMatrix = canvas.TotalMatrix;
            canvas.Save();
            var newColor = _animationColor.WithAlpha(alpha);
            paint.Color = newColor;
            paint.StrokeWidth = width;
            canvas.Translate(CanvasSize.Width / 2, CanvasSize.Height - DpToPx(CenterY));
            canvas.DrawCircle(0, 0, radius, paint);
            canvas.SetMatrix(totalMatrix);
        }

        private float DpToPx(float densityIndependentPixels)
        {
            // Ratio of canvas pixels to view width in dp. For example, 1080 px over 360 dp gives 3
            // px per dp.
            var pixelsPerDensityIndependentPixel = (CanvasSize.Width / Width);
            return (float)(densityIndependentPixels * pixelsPerDensityIndependentPixel);
        }

        //FOR TEST ANIMATION
        private void SetAnimationValue(float animationValue)
        {
            // Sets the phase directly and repaints, bypassing the animation loop.
            this._animationValue = animationValue;
            InvalidateSurface();
        }

        //setup centerY
        public float CenterY { get; set; }
    }
}
