/*
 * Routing effect that platform code resolves by its registered name. The platform effect reports
 * touches through OnTouchAction, which raises TouchAction with the touched element as sender.
 * TouchActionEventArgs carries a touch id, action type, location and contact flag, all of which
 * can be set only by its constructor.
 */
using System;
using Xamarin.Forms;

namespace RemoteApp.Forms.Views.TouchTracking
{
    public class TouchEffect : RoutingEffect
    {
       public TouchEffect() : base("Garteno.TouchEffect")
        {
        }

        public event TouchActionEventHandler TouchAction;

        public bool Capture { set; get; }

        public void OnTouchAction (Element element, TouchActionEventArgs args)
        {
            TouchAction?.Invoke (element, args);
        }
    }

    public class TouchActionEventArgs : EventArgs
    {
        public TouchActionEventArgs (long id, TouchActionType type, Point location, bool isInContact)
        {
            Id = id;
            Type = type;
            Location = location;
            IsInContact = isInContact;
        }

        public long Id { private set; get; }

        public TouchActionType Type { private set; get; }

        public Point Location { private set; get; }

        public bool IsInContact { private set; get; }
    }
}
