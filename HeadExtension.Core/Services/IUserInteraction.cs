using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// Asks the user a question; true when the OK button is chosen.
    /// </summary>
    public interface IUserInteraction
    {
        Task<bool> Confirm(string message, string title = "", string okButton = "OK", string cancelButton = "Cancel");
    }
}
