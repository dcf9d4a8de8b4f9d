using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// Where the app's log files are kept, and sharing them.
    /// </summary>
    public interface ILogService
    {
        string GetLogFolder();
        Task ShareLogs();
    }
}
