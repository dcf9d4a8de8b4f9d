/*
 * Converts a batch of endpoints into storage objects, writes them, and then notifies listeners.
 * AddEndpoints builds a Zone with one Workgroup per member and one WorkgroupUri per URI and passes
 * it to SupplementZone. After that it raises GroupChanged for each workgroup, one
 * ZoneWorkgroupsSupplementEvent with models for the whole batch, and CurrentGroupSynced when the
 * batch includes the radio's current group index. The events are raised only after the write, so
 * handlers that read storage already see the new rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeadExtension.Core.Models;
using HeadExtension.Core.Services.Storage;

namespace HeadExtension.Core.Services
{
    public class EndpointsAdder : IEndpointsAdder
    {
        private readonly IDataStorageService _dataStorageService;
        private readonly IRadioCommandService _radioCommandService;
        private readonly Serilog.ILogger _logger;
        private string _zoneId = string.Empty;
        private string _radioId = string.Empty;

        public event EventHandler<GroupEventArgs> GroupChanged;
        public event EventHandler<EventArgs<IEnumerable<GroupItemModel>>> ZoneWorkgroupsSupplementEvent;
        public event EventHandler CurrentGroupSynced;


        public EndpointsAdder(IDataStorageService dataStorageService, IRadioCommandService radioCommandService, Serilog.ILogger logger)
        {
            _dataStorageService = dataStorageService;
            _radioCommandService = radioCommandService;
            _logger = logger;
        }

        public void AddEndpoints(Endpoints endpoints, int syncIndex)
        {
            #region Prepare data to insert

            var zone = new Zone
            {
                ZoneId = endpoints.ZoneId,
                Label = endpoints.ZoneLabel,
                RadioId = endpoints.RadioId,
                SyncIndex = syncIndex
            };

            var workgroups = new List<Workgroup>();

            zone.Workgroups = workgroups;

            // With null Members, only the zone row and its sync index are written, and the only
            // event raised is an empty ZoneWorkgroupsSupplementEvent.
            if (endpoints.Members != null)
                foreach (var member in endpoints.Members)
                {
                    var workgroup = new Workgroup
                    {
                        WorkgroupId = member.Index,
                        Label = member.Label,
                        LastTalker = string.Empty
                    };

                    workgroups.Add(workgroup);

                    var workgroupUris = new List<WorkgroupUri>();

                    workgroup.Uris = workgroupUris;

                    if (member.Uris != null)
                    {
                        // URI order is kept, and storage numbers the URIs 1, 2, 3… in this order.
                        foreach (var uri in member.Uris)
                        {
                            var workgroupUri = new WorkgroupUri()
                            {
                                Uri = uri
                            };

                            workgroupUris.Add(workgroupUri);
                        }
                    }
                }
            #endregion

            _dataStorageService.SupplementZone(zone);

            var groups = new List<GroupItemModel>();

            foreach (var workgroup in zone.Workgroups)
            {
                var group = GroupsProvider.CreateGroupItemModel(zone.ZoneId, zone.RadioId, workgroup);

                GroupChanged?.Invoke(this, new GroupEventArgs(workgroup.WorkgroupId, zone.ZoneId, zone.RadioId));

                groups.Add(group);
            }

            ZoneWorkgroupsSupplementEvent?.Invoke(this, new EventArgs<IEnumerable<GroupItemModel>>(groups));

            var currentGroupIndex = _radioCommandService.CurrentGroupIndex;
            // For example, with the radio on group 5 and a batch holding indexes 3 and 5,
            // CurrentGroupSynced is raised. A batch holding only 3 raises nothing.
            if (endpoints.Members != null && endpoints.Members.Where(endpoint => endpoint.Index == currentGroupIndex).Any())
            {
                CurrentGroupSynced?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
