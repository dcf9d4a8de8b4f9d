/*
 * Read-only contact model; a null name becomes empty and null identities become an empty array.
 */
using System.Collections.Generic;

namespace HeadExtension.Core.Models
{
    public class IndividualItemModel
    {
        public IndividualItemModel(string name, IEnumerable<string> identities)
        {
            Name = name ?? "";
            Identities = identities ?? new string[0];
        }

        public string Name { get; }
        public IEnumerable<string> Identities { get; }
    }
}
