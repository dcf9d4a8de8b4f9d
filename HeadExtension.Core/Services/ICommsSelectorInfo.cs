namespace HeadExtension.Core.Services
{
    /// <summary>
    /// The radio's current zone selector: its label and how many entries it holds.
    /// </summary>
    public interface ICommsSelectorInfo
    {
        string Label { get; }
        uint SelectorCount { get; }
    }
}
