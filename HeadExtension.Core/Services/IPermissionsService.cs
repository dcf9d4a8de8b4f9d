using System;
using System.Threading.Tasks;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The record-audio permission: check, request, and an event when it is granted.
    /// </summary>
    public interface IPermissionsService
    {
        event EventHandler AudioRecordPermissionGained;

        Task<bool> AudioRecordAllowedAsync();
        Task<bool> RequestRecordAudio();
    }
}
