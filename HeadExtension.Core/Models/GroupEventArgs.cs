/*
 * Event arguments naming a group by numeric id, zone id and radio id, all read-only after
 * construction.
 */
using System;

namespace HeadExtension.Core.Models
{
    public class GroupEventArgs : EventArgs
    {
        public GroupEventArgs(int groupId, string zoneId, string radioId)
        {
            GroupId = groupId;
            ZoneId = zoneId;
            RadioId = radioId;
        }

        public int GroupId { get; }
        public string ZoneId { get; }
        public string RadioId { get; }
    }
}
