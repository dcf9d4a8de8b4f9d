/*
 * Serves group models read from local storage and keeps that storage in step with the radio. The
 * constructor relays the endpoints adder's three events as its own, subscribes to zone changes and
 * brings the database schema up to date. Each zone change starts a sync that fetches endpoints
 * from the radio in batches, resuming from the zone's stored sync index, and hands each batch to
 * the adder, which writes it and raises the events. Lookups read workgroups from storage and
 * convert them with CreateGroupItemModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HeadExtension.Core.Models;
using HeadExtension.Core.Properties;

namespace HeadExtension.Core.Services
{
    public class GroupsProvider : IGroupsProvider
    {
        private readonly IRadioCommandService _radioCommandService;
        private readonly IDataStorageService _dataStorageService;
        private readonly Serilog.ILogger _logger;
        private readonly IEndpointsAdder _endpointsAdder;

        public event EventHandler<GroupEventArgs> GroupChanged;
        public event EventHandler<EventArgs<IEnumerable<GroupItemModel>>> ZoneWorkgroupsSupplementEvent;
        public event EventHandler CurrentGroupSynced;

        public GroupsProvider(IRadioCommandService radioCommandService, IDataStorageService dataStorageService, Serilog.ILogger logger, IEndpointsAdder endpointsAdder)
        {
            _radioCommandService = radioCommandService;
            _dataStorageService = dataStorageService;
            _logger = logger;
            _endpointsAdder = endpointsAdder;

            // The relayed events are re-raised with this provider as the sender, so subscribers
            // only need to know the provider.
            _endpointsAdder.GroupChanged += (object sender, GroupEventArgs args) =>
                {
                    GroupChanged?.Invoke(this, args);
                };

            _endpointsAdder.ZoneWorkgroupsSupplementEvent += (object sender, EventArgs<IEnumerable<GroupItemModel>> args) =>
                {
                    ZoneWorkgroupsSupplementEvent?.Invoke(this, args);
                };

            _endpointsAdder.CurrentGroupSynced += (object sender, EventArgs args) =>
                {
                    CurrentGroupSynced?.Invoke(this, args);
                };

            _radioCommandService.CurrentZoneChanged += RadioCommandService_CurrentZoneChanged;

            // The schema is created or migrated here, so the tables exist before any sync or read
            // that goes through this provider.
            dataStorageService.Initialize();
        }

        /// <summary>
        /// SyncGroups catches every exception itself, so none escapes this async void handler.
        /// </summary>
        private async void RadioCommandService_CurrentZoneChanged(object sender, EventArgs e)
        {
            await SyncGroups();
        }

        private async Task SyncGroups()
        {
            try
            {
                var syncIndex = 0;

                var (commsSelectorInfo, currentCommsSelector) = _radioCommandService.GetCurrentCommsSelectorInfo();

                if (commsSelectorInfo == null || currentCommsSelector == null)
                {
                    return;
                }

                if (_radioCommandService.CurrentRadioId == null) return;

                // The comms selector is used as the zone ID. A zone not yet stored gives 0, so its
                // sync starts from the first endpoint.
                syncIndex = _dataStorageService.GetSyncIndex(_radioCommandService.CurrentRadioId, currentCommsSelector);

                // Each pass resumes at the index the radio returned. If the count is 2500 and the
                // calls return 1000, 2000 and 2500, three batches are stored and the loop ends.
                while (syncIndex < commsSelectorInfo.SelectorCount)
                {
                    var (endpoints, syncReturn) = await _radioCommandService.GetEndpointsBatched(currentCommsSelector, syncIndex, 1000, commsSelectorInfo);

                    syncIndex = syncReturn;

                    // When a fetch yields no endpoints, the returned index is not stored, so the
                    // next sync restarts from the last stored batch.
                    if (endpoints is null) return;

                    _endpointsAdder.AddEndpoints(endpoints, syncIndex);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the sync. Batches already written stay stored with their
                // index, so the next zone change resumes after them.
                _logger.Error(nameof(GroupsProvider), ex.ToString());
            }
            finally
            {
                // Also runs on the early returns above.
                _logger.Information("End of SyncGroups");
            }
        }

        public List<GroupItemModel> GetGroups(string zoneId, string radioId)
        {
            var result = new List<GroupItemModel>();

            foreach (var workgroup in _dataStorageService.ReadWorkgroups(zoneId, radioId))
            {
                result.Add(CreateGroupItemModel(zoneId, radioId, workgroup));
            }

            return result;
        }

        public List<GroupItemModel> FavouriteGroups => new();

        public List<GroupItemModel> RecentGroups => new();

        /// <summary>
        /// Finds the first stored workgroup matching an identity and then reloads it in full under
        /// the caller's radioId. It returns null when nothing matches.
        /// </summary>
        public GroupItemModel GetGroup(string zoneId, string radioId, IEnumerable<string> identities)
        {
            var workgroup = _dataStorageService.FindWorkgroup(zoneId, radioId, identities);

            if (workgroup != null && workgroup.ZoneId is not null)
            {
                return GetGroup(workgroup.WorkgroupId, workgroup.ZoneId, radioId);
            }

            return null;
        }

        public GroupItemModel GetGroup(int workgroupId, string zoneId, string radioId)
        {
            var dataGroup = _dataStorageService.ReadWorkgroup(workgroupId, zoneId, radioId);

            if (dataGroup is not null)
            {
                return CreateGroupItemModel(zoneId, radioId, dataGroup);
            }

            return null;
        }

        /// <summary>
        /// A null radioId or label becomes an empty string, null Uris or null URI entries add no
        /// identities, and IsFavourited is always false. The method is static so that
        /// EndpointsAdder can build the same models.
        /// </summary>
        public static GroupItemModel CreateGroupItemModel(string zoneId, string radioId, Storage.Workgroup workgroup)
        {
            return new GroupItemModel
            {
                GroupId = workgroup.WorkgroupId,
                ZoneId = zoneId,
                RadioId = radioId == null ? "" : radioId,
                Name = workgroup.Label == null ? "" : workgroup.Label,
                LastTalker = workgroup.LastTalker,
                Identities = new List<string>(workgroup.Uris?.Where(u => u.Uri is not null).Select(u => u.Uri ?? "") ?? Enumerable.Empty<string>()),
                IsFavourited = false
            };
        }

        public void UpdateFavouriteState(string name)
        {
            return;
        }

        private void OnUpdateGroupSubscriberEvent(int groupId, string zoneId, string radioId)
        {
            GroupChanged?.Invoke(this, new GroupEventArgs(groupId, zoneId, radioId));
        }
    }
}
