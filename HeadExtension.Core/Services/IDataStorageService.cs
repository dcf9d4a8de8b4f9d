/*
 * Local data is keyed by radio and zone ids; workgroups are read one at a time by numeric id, read
 * per zone, or found by their identities.
 */
using System.Collections.Generic;
using HeadExtension.Core.Services.Storage;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// Local store of zones and workgroups per radio.
    /// </summary>
    public interface IDataStorageService
    {
        void Initialize();
        int GetSyncIndex(string radioId, string zoneId);
        void SupplementZone(Zone zone);
        IEnumerable<Workgroup> ReadWorkgroups(string zoneId, string radioId);
        /// <summary>
        /// Identities are URIs, as in a call Address.
        /// </summary>
        WorkgroupCompoundKey FindWorkgroup(string zoneId, string radioId, IEnumerable<string> identities);
        Workgroup ReadWorkgroup(int workgroupId, string zoneId, string radioId);
    }
}
