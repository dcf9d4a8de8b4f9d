namespace HeadExtension.Core.Services.Storage
{
    /// <summary>
    /// The key columns that name one workgroup.
    /// </summary>
    public class WorkgroupCompoundKey
    {
        public int WorkgroupId { get; set; }
        public string ZoneId { get; set; }
        public string RadioId { get; set; }
    }
}
