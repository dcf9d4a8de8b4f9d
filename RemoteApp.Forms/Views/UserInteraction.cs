/*
 * Shows confirmation alerts on the page returned by the injected getter. The getter is called on
 * every use, so the alert appears on whichever page it returns at that moment. The three overloads
 * report the answer as a callback that runs only on OK, as a callback given the boolean, or as the
 * task's result.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using HeadExtension.Core.Services;

namespace RemoteApp.Forms.Views
{
    public class UserInteraction : IUserInteraction
    {
        private readonly Func<Page> _pageGetter;

        public UserInteraction(Func<Page> pageGetter)
        {
            _pageGetter = pageGetter;
        }

        public async Task Confirm(string message, Action okClicked, string title = "", string okButton = "OK", string cancelButton = "Cancel")
        {
            // DisplayAlert returns true for the OK button, so cancelling skips the callback.
            if (await _pageGetter().DisplayAlert(title, message, okButton, cancelButton))
            {
                okClicked();
            }
            return;
        }

        public async Task Confirm(string message, Action<bool> answer, string title = "", string okButton = "OK", string cancelButton = "Cancel")
        {
            var result = await _pageGetter().DisplayAlert(title, message, okButton, cancelButton);
            answer(result);
        }

        public Task<bool> Confirm(string message, string title = "", string okButton = "OK", string cancelButton = "Cancel")
        {
            return _pageGetter().DisplayAlert(title, message, okButton, cancelButton);
        }
    }
}
