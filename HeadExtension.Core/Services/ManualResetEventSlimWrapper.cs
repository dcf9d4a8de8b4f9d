/*
 * Wraps ManualResetEventSlim behind IManualResetEvent and makes waiting harmless once disposal has
 * begun. Reset and Set are passed straight through. Both Wait overloads return at once after
 * disposal, the timed one with false, and they swallow the ObjectDisposedException a race can
 * raise. Dispose sets the flag, signals the event and then disposes it.
 */
using System;
using System.Threading;

namespace HeadExtension.Core.Services
{
    public class ManualResetEventSlimWrapper : IManualResetEvent, IDisposable
    {
        private readonly ManualResetEventSlim _manualResetEvent;
        public bool _disposing;

        public ManualResetEventSlimWrapper()
        {
            _manualResetEvent = new ManualResetEventSlim();
        }

        public void Reset()
        {
            _manualResetEvent.Reset();
        }

        public void Set()
        {
            _manualResetEvent.Set();
        }

        public bool Wait(int milliseconds)
        {
            // After dispose, Wait returns false at once rather than touching the disposed event,
            // which would throw ObjectDisposedException.
            // A Dispose that lands between the check and the wait gives false too.
            if (_disposing) return false;
            try
            {
                return _manualResetEvent.Wait(milliseconds);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public void Wait()
        {
            // After disposal, this overload returns just as it would on a signal, so callers
            // cannot tell the two cases apart.
            if (_disposing) return;
            try
            {
                _manualResetEvent.Wait();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _disposing = true;
                // Signalling before disposing releases threads already blocked in Wait, so they do
                // not stay blocked on an event that will never be set again.
                _manualResetEvent.Set();
                _manualResetEvent.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
