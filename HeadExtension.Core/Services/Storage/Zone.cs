using System.Collections.Generic;
using SQLite;

namespace HeadExtension.Core.Services.Storage
{
    /// <summary>
    /// A row of the Zone table: one zone of one radio, and the selector index its sync resumes at.
    /// </summary>
    public class Zone
    {
        public string ZoneId { get; set; }
        public string RadioId { get; set; }
        public string Label { get; set; }
        public int SyncIndex { get; set; }

        [Ignore]
        public List<Workgroup> Workgroups { get; set; }
    }
}
