/*
 * Supplies the current time in UTC behind an interface.
 */
using System;

namespace HeadExtension.Core.Services
{
    public interface IDateTimeService
    {
        DateTime UtcNow { get; }
    }
}
