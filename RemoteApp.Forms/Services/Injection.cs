using System;
using System.Collections.Generic;

namespace RemoteApp.Forms.Services
{
    /// <summary>
    /// Hands out instances by exact type from the factories an InjectionBuilder collected. A type
    /// with an entry in singletons is made once, on first request; any other type is made anew on
    /// every request. Factories may resolve further types while they run.
    /// </summary>
    public class Injection
    {
        private static Injection _current;

        private readonly Dictionary<Type, Func<object>> _factories;
        private readonly Dictionary<Type, object> _singletons;
        private readonly HashSet<Type> _singletonsBeingMade = new HashSet<Type>();

        public Injection(Dictionary<Type, Func<object>> factories, Dictionary<Type, object> singletons)
        {
            _factories = factories;
            _singletons = singletons;
        }

        /// <summary>
        /// The process-wide instance that the static Resolve uses; RemoteAppInjection.Setup sets it.
        /// </summary>
        internal static Injection Current
        {
            get => _current ?? throw new InvalidOperationException("No Injection is set up. Call RemoteAppInjection.Setup before resolving any types.");
            set => _current = value;
        }

        internal IEnumerable<Type> RegisteredTypes => _factories.Keys;

        public static T Resolve<T>() => Current.Get<T>();

        public T Get<T>() => (T)Get(typeof(T));

        private object Get(Type type)
        {
            if (!_factories.TryGetValue(type, out var factory))
            {
                throw new InvalidOperationException($"No type registered for {type.FullName}.");
            }

            if (!_singletons.ContainsKey(type))
            {
                return factory();
            }

            // The lock is re-entrant, so a factory on this thread may resolve other singletons.
            lock (_singletons)
            {
                var instance = _singletons[type];
                if (instance == null)
                {
                    if (!_singletonsBeingMade.Add(type))
                    {
                        throw new InvalidOperationException($"Circular registration: {type.FullName} is needed to make itself.");
                    }

                    try
                    {
                        instance = factory();
                        _singletons[type] = instance;
                    }
                    finally
                    {
                        _singletonsBeingMade.Remove(type);
                    }
                }

                return instance;
            }
        }
    }
}
