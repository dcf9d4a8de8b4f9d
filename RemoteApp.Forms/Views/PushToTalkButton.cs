/*
 * A round push-to-talk button drawn with SkiaSharp: a filled circle with a drop shadow and up to
 * three centred text lines. The paints are built on the first paint pass, because their sizes are
 * converted from dp using the canvas size. Touches reach OnTouchEffectAction, which tracks one
 * finger id. A press inside the circle runs PttDownCommand, and sliding out of the circle or
 * releasing runs PttUpCommand. Setting the colour or text properties calls InvalidateSurface to
 * redraw.
 */
using System;
using System.Drawing;
using System.Windows.Input;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Services;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using RemoteApp.Forms.Services;
using RemoteApp.Forms.Views.TouchTracking;
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;
using Point = Xamarin.Forms.Point;

namespace RemoteApp.Forms.Views
{
	public partial class PushToTalkButton : SKCanvasView
	{
		public static readonly BindableProperty PttDownCommandProperty =
			BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(PushToTalkButton));

		public static readonly BindableProperty PttUpCommandProperty =
			BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(PushToTalkButton));

		public static readonly BindableProperty CircleColorProperty = Bindings.Create<PushToTalkButton, System.Drawing.Color>(
			nameof(CircleColor), (control, oldValue, newValue) => { control.CircleColor = newValue; });

		public static readonly BindableProperty LineOneProperty = Bindings.Create<PushToTalkButton, string>(
			nameof(LineOne), (control, oldValue, newValue) => { control.LineOne = newValue; });

		public static readonly BindableProperty LineTwoProperty = Bindings.Create<PushToTalkButton, string>(nameof(LineTwo),
			(control, oldValue, newValue) => { control.LineTwo = newValue; });

		public static readonly BindableProperty LineTopProperty = Bindings.Create<PushToTalkButton, string>(nameof(LineTop),
			(control, oldValue, newValue) => { control.LineTop = newValue; });

		private SKPaint? _paint;
		private SKPaint? _lineOnePaint;
		private SKPaint? _lineTwoPaint;

		private const int _strokeWidth = 2;


		private const int _lineOneTextSize = 16;
		private const int _lineTwoTextSize = 30;

		private const int _lineOneCenterY = 108;
		private const int _lineTopCenterY = 130;
		private const int _lineTwoCenterY = 56;
		private int _shadowRadius;
		private int _shadowBlur;
		private int _shadowOffset;
		private const int _textPadding = 20;
		private bool _initiated = false;

		private readonly IMessenger _messenger;

		public PushToTalkButton()
		{
			_messenger = Injection.Resolve<IMessenger>();
			_messenger.Subscribe<AppStateChangeMessage>(this, OnAppStateChanged);
		}

		/// <summary>
		/// When the app becomes inactive, the held finger is forgotten so a later press can start a
		/// new push. PttUpCommand is not executed on this path.
		/// </summary>
		private void OnAppStateChanged(AppStateChangeMessage message)
		{
			if (!message.Active)
			{
				_currentFingerId = null;
			}
		}

		/// <summary>
		/// DpToPx divides the canvas size by the view size, so this only gives sensible values once
		/// the canvas has been laid out. That is why OnPaintSurface calls it on first paint instead
		/// of the constructor calling it. _initiated makes it run once.
		/// </summary>
		private void Init()
		{
			_shadowRadius = (int) DpToPx(6);
			_shadowBlur = (int) DpToPx(4);
			_shadowOffset = (int) DpToPx(3);

			_paint = new SKPaint
			{
				Style = SKPaintStyle.Fill,
				Color = Color.Red.ToSKColor(),
				StrokeWidth = DpToPx(_strokeWidth),
				IsAntialias = true
			};

			_lineOnePaint = new SKPaint
			{
				Color = Color.White.ToSKColor(),
				TextSize = DpToPx(_lineOneTextSize),
				SubpixelText = true,
				IsAntialias = true
			};

			_lineTwoPaint = new SKPaint
			{
				Color = Color.White.ToSKColor(),
				TextSize = DpToPx(_lineTwoTextSize),
				SubpixelText = true,
				IsAntialias = true
			};

			_initiated = true;
		}

		/// <summary>
		/// Maps view coordinates to canvas pixels by the ratio of canvas size to view size, then
		/// compares squared distances, which avoids a square root. The radius is half the canvas
		/// width minus the shadow margin, the same circle DrawCircle paints.
		/// </summary>
		public bool IsInCircle(Point location)
		{
			var point = new SKPoint(
				(float) (CanvasSize.Width * location.X / Width),
				(float) (CanvasSize.Height * location.Y / Height));
			var center = new SKPoint(CanvasSize.Width / 2, CanvasSize.Height / 2);
			var radius = CanvasSize.Width / 2f - _shadowRadius;
			var distanceX = point.X - center.X;
			var distanceY = point.Y - center.Y;
			var distanceSquared = distanceX * distanceX + distanceY * distanceY;
			var radiusSquared = radius * radius;


			return distanceSquared <= radiusSquared;
		}

		public ICommand PttDownCommand
		{
			get => (ICommand) GetValue(PttDownCommandProperty);
			set => SetValue(PttDownCommandProperty, value);
		}

		public ICommand PttUpCommand
		{
			get => (ICommand) GetValue(PttUpCommandProperty);
			set => SetValue(PttUpCommandProperty, value);
		}

		/// <summary>
		/// Id of the finger currently holding the button, or null when none is.
		/// </summary>
		private long? _currentFingerId = null;

		/// <summary>
		/// Only one finger drives the button, so a second press while one is held does nothing.
		/// Dragging the holding finger out of the circle sends the up command and clears the id.
		/// Its later Released event then matches nothing, so the up command is not sent twice.
		/// </summary>
		public void OnTouchEffectAction(object sender, TouchActionEventArgs args)
		{
			var isInCircle = IsInCircle(args.Location);
			if (isInCircle && args.Type == TouchActionType.Pressed && _currentFingerId == null &&
			    args.Type == TouchActionType.Pressed)
			{
				_currentFingerId = args.Id;

				PttDownCommand?.Execute(null);
			}
			else if (!isInCircle && args.Type == TouchActionType.Moved && _currentFingerId == args.Id)
			{
				PttUpCommand?.Execute(null);
				_currentFingerId = null;
			}

			// This check runs independently of the branch above, so a release anywhere ends the
			// push.
			if (args.Type == TouchActionType.Released && args.Id == _currentFingerId)
			{
				_currentFingerId = null;
				PttUpCommand?.Execute(null);
			}
		}


		protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
		{
			base.OnPaintSurface(e);

			if (!_initiated)
			{
				Init();
			}

			if (_lineOnePaint == null || _lineTwoPaint == null)
			{
				return;
			}

			var halfWidth = CanvasSize.Width / 2f;
			var height = CanvasSize.Height;
			var canvas = e.Surface.Canvas;

			canvas.Clear();

			DrawCircle(canvas, halfWidth);

			// Text baselines are placed relative to the bottom edge: 130, 108 and 56 dp above it.
			// LineTop and LineOne share the smaller paint.
			DrawText(canvas, LineTop, (int) halfWidth, (int) (height - DpToPx(_lineTopCenterY)), _lineOnePaint,
				halfWidth);
			DrawText(canvas, LineOne, (int) halfWidth, (int) (height - DpToPx(_lineOneCenterY)), _lineOnePaint, halfWidth);
			DrawText(canvas, LineTwo, (int) halfWidth, (int) (height - DpToPx(_lineTwoCenterY)), _lineTwoPaint, halfWidth);
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
		}

		public System.Drawing.Color CircleColor
		{
			get => _circleColor;
			set
			{
				_circleColor = value;
				InvalidateSurface();
			}
		}

		public string LineOne
		{
			get => _lineOne;
			set
			{
				_lineOne = value;
				InvalidateSurface();
			}
		}

		public string LineTwo
		{
			get => _lineTwo;
			set
			{
				_lineTwo = value;
				InvalidateSurface();
			}
		}

		public string LineTop
		{
			get => _lineTop;
			set
			{
				// Null is stored as an empty string, which DrawText skips.
				if (value == null)
				{
					_lineTop = "";
					InvalidateSurface();
					return;
				}

				_lineTop = value;
				InvalidateSurface();
			}
		}

		private string _lineOne = "";
		private string _lineTwo = "";
		private string _lineTop = "";


		/// <summary>
		/// radius is half the canvas width. Translating to (radius, radius) centres the circle
		/// horizontally and puts its centre one radius below the top. Shrinking by _shadowRadius
		/// leaves room for the shadow. The saved matrix is restored at the end.
		/// </summary>
		private void DrawCircle(SKCanvas canvas, double radius)
		{
			if (_paint == null)
			{
				return;
			}

			var matrix = canvas.TotalMatrix;
			// Alpha 77 of 255 gives a shadow about 30% opaque.
			var shadowColor = new SKColor(0, 0, 0, 77);

			// The filter made on the previous paint is released once the new one is set.
			var previousFilter = _paint.ImageFilter;
			_paint.ImageFilter = SKImageFilter.CreateDropShadow(
				0, _shadowOffset,
				_shadowBlur, _shadowBlur,
				shadowColor);
			previousFilter?.Dispose();


			_paint.Color = _circleColor.ToSKColor();

			canvas.Translate((float) radius, (float) radius);
			canvas.DrawCircle(0, 0, (float) (radius - _shadowRadius), _paint);


			canvas.SetMatrix(matrix);
		}

		/// <summary>
		/// The character at index goes into the first part, and both parts are trimmed. For
		/// example, "Press here" split at 5 gives "Press" and "here".
		/// </summary>
		private (string first, string second) SplitOnIndex(string text, int index)
		{
			return
			(
				text.Substring(0, index + 1).Trim(),
				text.Substring(index + 1).Trim()
			);
		}

		private bool DoesFit(string first, string second, int width, SKPaint textPaint)
		{
			return
				textPaint.MeasureText(first) < width &&
				textPaint.MeasureText(second) < width;
		}

		/// <summary>
		/// Spaces are tried from right to left, which keeps the first line as long as possible
		/// while both lines still fit. With no space, or no fitting split, the text is cut in the
		/// middle. For example, "Press here" has length 10, so the cut is at index 4, giving
		/// "Press" and "here".
		/// </summary>
		private (string first, string second) SplitText(string text, int availableWidth, SKPaint textPaint)
		{
			if (text.Contains(' '))
			{
				var index = text.Length - 1;
				while (true)
				{
					index = text.LastIndexOf(' ', index);
					if (index == -1)
					{
						break;
					}

					var (first, second) = SplitOnIndex(text, index);

					if (DoesFit(first, second, availableWidth, textPaint))
					{
						return (first, second);
					}

					// Stepping before the space just tried stops LastIndexOf from finding it
					// again.
					index--;
				}
			}

			return SplitOnIndex(text, text.Length / 2 - 1);
		}

		private void DrawText(SKCanvas canvas, string text, int centerX, int centerY, SKPaint textPaint, float halfWidth)
		{
			var matrix = canvas.TotalMatrix;

			if (text == null || text == string.Empty)
			{
				return;
			}

			var bounds = new SKRect();
			textPaint.MeasureText(text, ref bounds);

			// Text wraps when its width plus 20 px of padding on each side exceeds the full canvas
			// width.
			if (bounds.Width + _textPadding * 2 > halfWidth * 2)
			{
				// Each wrapped line may be as wide as the circle's diameter, which is the canvas
				// width minus the shadow margin on both sides.
				var (firstLine, secondLine) = SplitText(text, (int) ((halfWidth - _shadowRadius) * 2), textPaint);


				var firstBounds = new SKRect();
				textPaint.MeasureText(firstLine, ref firstBounds);

				// The first baseline sits a quarter of the line height above centerY, and the
				// second line sits one full line height below that.
				canvas.DrawText(firstLine, centerX - firstBounds.Width / 2, centerY - firstBounds.Height / 4, textPaint);


				var secondBounds = new SKRect();
				textPaint.MeasureText(secondLine, ref secondBounds);

				canvas.DrawText(secondLine, centerX - secondBounds.Width / 2,
					centerY + firstBounds.Height / 4 + secondBounds.Height, textPaint);
			}
			else
			{
				// The bounds height is added so that a single line is roughly vertically centred
				// on centerY.
				canvas.Translate(centerX - bounds.Width / 2, centerY + bounds.Height / 2);
				canvas.DrawText(text, 0, 0, textPaint);
			}

			// Restoring the matrix keeps this call's translation from shifting the next DrawText
			// call.
			canvas.SetMatrix(matrix);
		}

		/// <summary>
		/// Example: a canvas 450 px wide in a view 150 units wide gives a scale of 3, so 6 dp
		/// becomes 18 px.
		/// </summary>
		private float DpToPx(float densityIndependentPixels)
		{
			var scale = CanvasSize.Width / Width;
			return (float) (densityIndependentPixels * scale);
		}
	}
}
