/*
 * Returns the system clock's current UTC time, read fresh on each access.
 */
using System;

namespace HeadExtension.Core.Services
{
    public class DateTimeService : IDateTimeService
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
