/*
 * Wraps Task.Delay behind IDelayService. The returned task completes after the given number of
 * milliseconds.
 */
using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    public class DelayService : IDelayService
    {
        public Task Delay(int milliseconds)
        {
            return Task.Delay(milliseconds);
        }
    }
}
