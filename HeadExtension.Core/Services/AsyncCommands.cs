/*
 * Adapts task-returning delegates to a command interface in two forms: one for reference-type
 * parameters, which accepts null, and one for value types, which requires a boxed value of that
 * type. Execute checks the parameter, starts the delegate without waiting, and logs a failure with
 * the command name before rethrowing it. ExecuteAsync skips the check and the logging, returning
 * the delegate's task for the caller to await.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Serilog;

namespace HeadExtension.Core.Services
{
    public class AsyncCommand<T> : IAsyncCommand<T>
        where T : class
    {
        private readonly Func<T, Task> _func;
        private readonly string _commandName;
        private readonly ILogger _logger;

        public AsyncCommand(Func<T, Task> func, string commandName, ILogger logger)
        {
            _func = func;
            _commandName = commandName;
            _logger = logger;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // Null passes through and reaches the delegate as null; any other object must be a T,
            // so for AsyncCommand<object> every parameter is accepted.
            if (parameter != null && !(parameter is T))
            {
                throw new InvalidOperationException("Called Excecute on AsyncCommand with incorrect parameter type");
            }

            FireAndForgetFuncCatchingExceptions((T)parameter);
        }

        /// <summary>
        /// Being async void, this returns to Execute at the first await; the rethrown exception
        /// cannot reach Execute's caller and is raised through the synchronization context, if any,
        /// that was current when Execute ran.
        /// </summary>
        private async void FireAndForgetFuncCatchingExceptions(T parameter)
        {
            try
            {
                await _func(parameter);
            }
            catch (Exception e)
            {
                _logger.Error($"Exception thrown executing {_commandName} command.", e);
                throw;
            }
        }

        public Task ExecuteAsync(T parameter)
        {
            return _func(parameter);
        }
    }

    public class AsyncCommandValueType<T> : IAsyncCommand<T>
        where T : struct
    {
        private readonly Func<T, Task> _func;
        private readonly string _commandName;
        private readonly ILogger _logger;

        public AsyncCommandValueType(Func<T, Task> func, string commandName, ILogger logger)
        {
            _func = func;
            _commandName = commandName;
            _logger = logger;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // Null is rejected first because it cannot be unboxed to T; callers bound to this
            // command must always supply a value.
            if (parameter == null)
            {
                throw new NullReferenceException("AsyncCommandValueType must have a parameter");
            }

            if (!(parameter is T))
            {
                throw new InvalidOperationException("Called Excecute on AsyncCommand with incorrect parameter type");
            }

            FireAndForgetFuncCatchingExceptions((T)parameter);
        }

        private async void FireAndForgetFuncCatchingExceptions([NotNull]T parameter)
        {
            try
            {
                await _func(parameter);
            }
            catch (Exception e)
            {
                _logger.Error($"Exception thrown executing {_commandName} command.", e);
                throw;
            }
        }

        public Task ExecuteAsync(T parameter)
        {
            return _func(parameter);
        }
    }
}
