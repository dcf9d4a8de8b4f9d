using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// Moves between views named by ViewId; modal views stack on top of the main view.
    /// </summary>
    public interface INavigationService
    {
        Task NavigateModal(ViewId viewId);
        Task PopModal();
        Task PopAllModal();
        Task Navigate(ViewId viewId);
    }
}
