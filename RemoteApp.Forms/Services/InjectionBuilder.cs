/*
 * Collects one factory per type, marks some types as singletons, and passes both dictionaries to
 * Injection when Build is called. Factories capture the builder and read the Injection only when
 * they run. They can therefore resolve other types, but running a factory before Build throws.
 */
using System;
using System.Collections.Generic;
using HeadExtension.Core.Services;

namespace RemoteApp.Forms.Services
{
    public class InjectionBuilder
    {
        private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();
        private readonly Dictionary<Type, object> _singletons = new Dictionary<Type, object>();
        private Injection _injection;

        internal InjectionBuilder Register<T>(Func<Injection, T> create)
        {
            // Dictionary.Add throws ArgumentException if the same type is registered twice.
            _factories.Add(typeof(T), () => create(Injection));
            return this;
        }

        public InjectionBuilder RegisterSingleton<T>(Func<Injection, T> create)
        {
            _factories.Add(typeof(T), () => create(Injection));
            // A null placeholder records the type as a singleton, and no instance is created here.
            _singletons.Add(typeof(T), null);
            return this;
        }

        private Injection Injection
        {
            get
            {
                if (_injection == null)
                {
                    throw new InvalidOperationException("Cannot Resolve types before building the Injector. Call InjectionBuilder.Build() before resolving any types.");
                }

                return _injection;
            }
        }

        public Injection Build()
        {
            // Calling Build again creates a new Injection over the same dictionaries, and
            // factories then receive the newest one.
            _injection = new Injection(_factories, _singletons);
            return Injection;
        }
    }
}
