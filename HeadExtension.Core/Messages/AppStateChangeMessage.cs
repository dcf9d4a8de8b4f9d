/*
 * Immutable message carrying whether the app is active, fixed at construction.
 */
namespace HeadExtension.Core.Messages
{
    public class AppStateChangeMessage
    {
        public bool Active { get; }

        public AppStateChangeMessage(object sender, bool active)
        {
            Active = active;
        }
    }
}
