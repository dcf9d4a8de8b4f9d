using System.Linq;
using Android.Views;
using RemoteApp.Forms.Droid;
using RemoteApp.Forms.Views.TouchTracking;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

// One resolution group per assembly: effects are found as "Garteno.<export name>".
[assembly: ResolutionGroupName("Garteno")]
[assembly: ExportEffect(typeof(TouchEffectImpl), "TouchEffect")]

namespace RemoteApp.Forms.Droid
{
    /// <summary>
    /// Raises the element's TouchEffect.TouchAction for each pointer, at a location in Forms units
    /// relative to the view. The view keeps every touch it was first pressed in, so with Capture
    /// (parents may not take the gesture over) moves outside the view still arrive.
    /// </summary>
    public class TouchEffectImpl : PlatformEffect
    {
        private Android.Views.View _view;
        private TouchEffect _effect;
        private float _density;

        protected override void OnAttached()
        {
            _view = Control ?? Container;
            _effect = (TouchEffect)Element.Effects.FirstOrDefault(e => e is TouchEffect);
            if (_effect == null || _view == null)
            {
                return;
            }

            _density = _view.Context.Resources.DisplayMetrics.Density;
            _view.Touch += OnTouch;
        }

        protected override void OnDetached()
        {
            if (_effect != null && _view != null)
            {
                _view.Touch -= OnTouch;
            }
        }

        private void OnTouch(object sender, Android.Views.View.TouchEventArgs args)
        {
            var motionEvent = args.Event;
            var pointerIndex = motionEvent.ActionIndex;

            switch (motionEvent.ActionMasked)
            {
                case MotionEventActions.Down:
                case MotionEventActions.PointerDown:
                    if (_effect.Capture)
                    {
                        _view.Parent?.RequestDisallowInterceptTouchEvent(true);
                    }
                    Raise(motionEvent, pointerIndex, TouchActionType.Pressed, true);
                    break;

                case MotionEventActions.Move:
                    // One move event carries every pointer that is down.
                    for (var i = 0; i < motionEvent.PointerCount; i++)
                    {
                        Raise(motionEvent, i, TouchActionType.Moved, true);
                    }
                    break;

                case MotionEventActions.Up:
                case MotionEventActions.PointerUp:
                    Raise(motionEvent, pointerIndex, TouchActionType.Released, false);
                    break;

                case MotionEventActions.Cancel:
                    for (var i = 0; i < motionEvent.PointerCount; i++)
                    {
                        Raise(motionEvent, i, TouchActionType.Cancelled, false);
                    }
                    break;
            }

            // Handled, so the rest of the gesture comes to this view.
            args.Handled = true;
        }

        private void Raise(MotionEvent motionEvent, int pointerIndex, TouchActionType type, bool isInContact)
        {
            // Pixels relative to the view, turned into device-independent units.
            var location = new Point(motionEvent.GetX(pointerIndex) / _density, motionEvent.GetY(pointerIndex) / _density);
            _effect.OnTouchAction(Element, new TouchActionEventArgs(motionEvent.GetPointerId(pointerIndex), type, location, isInContact));
        }
    }
}
