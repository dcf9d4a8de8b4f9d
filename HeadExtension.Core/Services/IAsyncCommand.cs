using System.Windows.Input;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// A command whose work is a task; as an ICommand it can be bound to any command property.
    /// </summary>
    public interface IAsyncCommand<T> : ICommand
    {
    }
}
