/*
 * Checks and requests microphone permission through Xamarin.Essentials, and raises
 * AudioRecordPermissionGained when a request ends in Granted.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using HeadExtension.Core.Services;

namespace RemoteApp.Forms.Services
{
    public class PermissionsService : IPermissionsService
    {
        public event EventHandler AudioRecordPermissionGained;

        public async Task<bool> AudioRecordAllowedAsync()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();
            return status == PermissionStatus.Granted;
        }

        public async Task<bool> RequestRecordAudio()
        {
            var status = await Permissions.RequestAsync<Permissions.Microphone>();
            // Any status other than Granted counts as refused. The event also fires when the
            // request returns Granted for a permission that was already held.
            if (status == PermissionStatus.Granted)
            {
                AudioRecordPermissionGained?.Invoke(this, EventArgs.Empty);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
