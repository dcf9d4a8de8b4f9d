namespace HeadExtension.Core.Services.CallMessages
{
    /// <summary>
    /// The party talking in the current call, by display name.
    /// </summary>
    public class Talker
    {
        public Talker(string name)
        {
            Id = name;
        }

        public string Id { get; }
    }
}
