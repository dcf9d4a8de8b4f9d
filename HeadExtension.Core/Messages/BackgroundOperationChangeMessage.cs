/*
 * Immutable message carrying one flag, whether background operation is enabled, set once in the
 * constructor.
 */
namespace HeadExtension.Core.Messages
{
    public class BackgroundOperationChangeMessage
    {
        public bool BackgroundOperationEnabled { get; }

        public BackgroundOperationChangeMessage(object sender, bool backgroundOperationEnabled)
        {
            BackgroundOperationEnabled = backgroundOperationEnabled;
        }
    }
}
