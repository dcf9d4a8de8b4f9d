namespace HeadExtension.Core.Services
{
    /// <summary>
    /// Whether the app is in the foreground; Activate and Deactivate announce the change.
    /// </summary>
    public interface IAppState
    {
        bool Active { get; }

        void Activate();
        void Deactivate();
    }
}
