/*
 * Supplies the running app's version as a string.
 */
namespace HeadExtension.Core.Services
{
    public interface IAppInfoService
    {
        string Version { get; }
    }
}
