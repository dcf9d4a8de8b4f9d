using System.Collections.Generic;
using SQLite;

namespace HeadExtension.Core.Services.Storage
{
    /// <summary>
    /// A row of the Workgroup table; Uris are the rows of WorkgroupUri in priority order.
    /// </summary>
    public class Workgroup
    {
        public int WorkgroupId { get; set; }
        public string ZoneId { get; set; }
        public string RadioId { get; set; }
        public string Label { get; set; }
        public string LastTalker { get; set; }

        [Ignore]
        public List<WorkgroupUri> Uris { get; set; }
    }
}
