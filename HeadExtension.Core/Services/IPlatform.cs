namespace HeadExtension.Core.Services
{
    /// <summary>
    /// What the platform the app runs on can do, and where its bundled files are.
    /// </summary>
    public interface IPlatform
    {
        bool IsReflectionEmitSupported { get; }
        bool SupportsUseDefaultGateway { get; }
        string BaseResourceURL { get; }
    }
}
