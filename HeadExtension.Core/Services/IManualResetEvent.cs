/*
 * A resettable signal: Set releases Wait until Reset is called.
 */
using System;

namespace HeadExtension.Core.Services
{
    public interface IManualResetEvent : IDisposable
    {
        void Reset();

        void Set();

        void Wait();
    }
}
