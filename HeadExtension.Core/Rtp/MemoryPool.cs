using System;
using System.Collections.Concurrent;

namespace HeadExtension.Core.Rtp
{
    /// <summary>
    /// Items handed back with Add are reused by Get; Get creates a new one when none is left.
    /// Safe to use from several threads.
    /// </summary>
    public class MemoryPool<T>
    {
        private readonly ConcurrentBag<T> _items = new ConcurrentBag<T>();
        private readonly Func<T> _create;

        public MemoryPool(Func<T> create)
        {
            _create = create;
        }

        public T Get()
        {
            return _items.TryTake(out var item) ? item : _create();
        }

        public void Add(T item)
        {
            _items.Add(item);
        }
    }
}
