/*
 * Edits connection settings held in the editable preferences: whether the gateway address is used,
 * and the radio IP address, which is changed through a dialog with its own edit buffer.
 * EditIPAddress copies the stored address into the buffer, clears the error and opens the dialog;
 * SaveIPAddress validates the buffer and either stores it and closes the dialog or shows an error;
 * CancelIPAddress only closes it. The constructor also forces gateway use off on platforms that
 * don't support it.
 */
using System.Net;
using System.Windows.Input;
using Serilog;
using HeadExtension.Core.Services;

namespace HeadExtension.Core.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        private readonly IEditablePreferences _editablePreferences;
        private readonly IPlatform _platform;
        private readonly ILogService _logService;
        private readonly ILogger _logger;
        private string _unifiedVehicleIPAddressEdit = "";
        private string _unifiedVehicleIPAddressError;
        private bool _ipAddressDialogVisable;

        public SettingsViewModel(IEditablePreferences editablePreferences,
            IPlatform platform,
            ILogService logService,
            INavigationService navigationService,
            ILogger logger)
            : base(navigationService)
        {
            _editablePreferences = editablePreferences;
            _platform = platform;
            _logService = logService;
            // This writes to the preferences at construction, so a stored true is overwritten, not
            // just hidden.
            if (!_platform.SupportsUseDefaultGateway)
            {
                _editablePreferences.UseGatewayIPAddress = false;
            }
            _logger = logger;
        }

        public bool UseGateIPAddressAllowed => _platform.SupportsUseDefaultGateway;

        public bool UseGatewayIPAddress
        {
            get => _editablePreferences.UseGatewayIPAddress;
            set
            {
                // Both preference-backed setters skip equal values, so no write or notification
                // follows.
                if (_editablePreferences.UseGatewayIPAddress == value)
                {
                    return;
                }

                _editablePreferences.UseGatewayIPAddress = value;
                OnPropertyChanged();
            }
        }

        public string UnifiedVehicleIPAddress
        {
            get => _editablePreferences.RadioIPAddress;
            set
            {
                if (_editablePreferences.RadioIPAddress == value)
                {
                    return;
                }
                _editablePreferences.RadioIPAddress = value;
                OnPropertyChanged();
            }
        }

        public IAsyncCommand<object> ShareLogs =>
            new AsyncCommand<object>(_ => _logService.ShareLogs(), nameof(ShareLogs), _logger);

        public string UnifiedVehicleIPAddressEdit
        {
            get => _unifiedVehicleIPAddressEdit;
            set => SetProperty(ref _unifiedVehicleIPAddressEdit, value);
        }

        /// <summary>
        /// The dialog edits the buffer, not the preference, so cancelling leaves the stored address
        /// untouched.
        /// </summary>
        public ICommand EditIPAddress => new ActionCommand(() =>
        {
            UnifiedVehicleIPAddressEdit = UnifiedVehicleIPAddress;
            UnifiedVehicleIPAddressError = null;
            IPAddressDialogVisable = true;
            _unifiedVehicleIPAddressError = null;
        });

        public string UnifiedVehicleIPAddressError
        {
            get => _unifiedVehicleIPAddressError;
            set => SetProperty(ref _unifiedVehicleIPAddressError , value);
        }

        public ICommand SaveIPAddress => new ActionCommand(() =>
        {
            var isValidIP = IPAddress.TryParse(UnifiedVehicleIPAddressEdit, out var ipAddress);
            if (!isValidIP)
            {
                UnifiedVehicleIPAddressError = "Invalid IP Address";
                return;
            }

            // Assigning through UnifiedVehicleIPAddress rather than the preference raises the
            // change notification for the displayed address.
            UnifiedVehicleIPAddress = UnifiedVehicleIPAddressEdit;
            IPAddressDialogVisable = false;
        });

        public ICommand CancelIPAddress => new ActionCommand(() =>
        {
            IPAddressDialogVisable = false;
        });

        public bool IPAddressDialogVisable
        {
            get => _ipAddressDialogVisable;
            set => SetProperty(ref _ipAddressDialogVisable, value);
        }
    }
}
