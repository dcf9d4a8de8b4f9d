using System.Collections.Generic;

namespace HeadExtension.Core.Services.CallMessages
{
    /// <summary>
    /// One end of a call: its label, its identities (URIs) and whether it is one party or a group.
    /// </summary>
    public class Address
    {
        public Address(string label, IEnumerable<string> identities, IdentType identType)
        {
            Label = label;
            Identities = identities;
            IdentType = identType;
        }

        public string Label { get; }
        public IEnumerable<string> Identities { get; }
        public IdentType IdentType { get; }
    }
}
