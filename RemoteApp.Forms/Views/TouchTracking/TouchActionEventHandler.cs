/*
 * Handler signature taking a TouchActionEventArgs for one pointer's action.
 */
namespace RemoteApp.Forms.Views.TouchTracking
{
    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);
}
