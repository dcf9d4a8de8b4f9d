using System;
using System.Collections.Generic;
using HeadExtension.Core.Models;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The radio's talk groups per zone, as stored locally and kept in step with the radio.
    /// </summary>
    public interface IGroupsProvider
    {
        event EventHandler<GroupEventArgs> GroupChanged;
        event EventHandler<EventArgs<IEnumerable<GroupItemModel>>> ZoneWorkgroupsSupplementEvent;
        event EventHandler CurrentGroupSynced;

        List<GroupItemModel> GetGroups(string zoneId, string radioId);
        GroupItemModel GetGroup(int workgroupId, string zoneId, string radioId);
        GroupItemModel GetGroup(string zoneId, string radioId, IEnumerable<string> identities);
        void UpdateFavouriteState(string name);
    }
}
