namespace HeadExtension.Core
{
    /// <summary>
    /// Whether a call address names one party or a group.
    /// </summary>
    public enum IdentType
    {
        Individual,
        Group
    }
}
