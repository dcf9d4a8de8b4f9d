/*
 * Exposes two menu toggles that read and write the editable preferences directly. Each setter
 * ignores a value equal to the stored one, so no write, notification or message occurs; otherwise
 * it stores the value and raises property change, and the background-operation toggle also
 * broadcasts a BackgroundOperationChangeMessage.
 */
using HeadExtension.Core.Messages;
using HeadExtension.Core.Services;

namespace HeadExtension.Core.ViewModels
{
    public class MenuViewModel : BaseViewModel
    {
        private readonly IRtpAudio _rtpAudio;
        private readonly IEditablePreferences _editablePreferences;
        private readonly IMessenger _messenger;

        public MenuViewModel(INavigationService navigationService,
            IRtpAudio audio,
            IEditablePreferences editablePreferences,
            IMessenger messenger)
            : base(navigationService)
        {
            _rtpAudio = audio;
            _editablePreferences = editablePreferences;
            _messenger = messenger;
        }

        public bool BackgroundOperationEnabled
        {
            get => _editablePreferences.BackgroundOperationEnabled;
            set
            {
                if (_editablePreferences.BackgroundOperationEnabled == value)
                {
                    return;
                }

                _editablePreferences.BackgroundOperationEnabled = value;
                // The message is sent before the property notification, so subscribers see the new
                // preference already stored.
                _messenger.Send(new BackgroundOperationChangeMessage(this, value));
                OnPropertyChanged();
            }
        }
        public bool SilentMode
        {
            get => _editablePreferences.SilentMode;
            set
            {
                if (_editablePreferences.SilentMode == value)
                {
                    return;
                }

                _editablePreferences.SilentMode = value;
                OnPropertyChanged();
            }
        }
    }
}
