namespace HeadExtension.Core.Services.Storage
{
    /// <summary>
    /// The Uri column of a WorkgroupUri row.
    /// </summary>
    public class WorkgroupUri
    {
        public string Uri { get; set; }
    }
}
