using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// A view model told when its view is shown and hidden.
    /// </summary>
    public interface IActiveAware
    {
        Task OnActivate();
        void OnDeactivate();
    }
}
