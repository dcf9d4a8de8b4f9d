/*
 * Mutable model of one group entry; the constructor swaps null defaults for empty strings and an
 * empty identity array, leaving only LastTalker null.
 */
using System.Collections.Generic;

namespace HeadExtension.Core.Models
{
    public class GroupItemModel
    {
        public GroupItemModel()
        {
            ZoneId = "";
            RadioId = "";

            Identities = new string[0];

            Name = "";
        }

        public int GroupId { get; set; }
        public string ZoneId { get; set; }
        public string RadioId { get; set; }
        public IEnumerable<string> Identities { get; set; }
        public string Name { get; set; }
        public string LastTalker { get; set; }
        public bool IsFavourited { get; set; }

        /// <summary>
        /// Compares zone and group id only, ignoring RadioId: ZoneId "A" with GroupId 3 matches
        /// ("A", 3) whatever its radio.
        /// </summary>
        public bool Matches(string zoneId, int groupId)
        {
            return this.ZoneId == zoneId && this.GroupId == groupId;
        }
    }
}
