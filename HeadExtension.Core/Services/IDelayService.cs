/*
 * Waits asynchronously for the given number of milliseconds.
 */
using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    public interface IDelayService
    {
        Task Delay(int milliseconds);
    }
}
