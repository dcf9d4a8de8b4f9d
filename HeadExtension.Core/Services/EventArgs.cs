/*
 * An EventArgs that carries one read-only value of any type to event handlers.
 */
using System;

namespace HeadExtension.Core.Services
{
    public class EventArgs<T> : EventArgs
    {
        private readonly T _data;
        public EventArgs(T data)
        {
            _data = data;
        }
        public T Data => _data;
    }
}
