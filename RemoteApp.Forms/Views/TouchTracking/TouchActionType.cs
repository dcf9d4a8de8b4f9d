/*
 * Touch phases; Android sends Released and Cancelled with isInContact false.
 */
namespace RemoteApp.Forms.Views.TouchTracking
{
    public enum TouchActionType
    {
        Pressed,
        Moved,
        Released,
        Cancelled
    }
}
