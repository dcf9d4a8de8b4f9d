/*
 * Read-only event arguments for an incoming call: the identity type, display name and identities,
 * stored exactly as passed without null checks.
 */
using System;
using System.Collections.Generic;
using HeadExtension.Core.Services.CallMessages;

namespace HeadExtension.Core.Models
{
    public class IncomingCallEventArgs : EventArgs
    {
        public IncomingCallEventArgs(IdentType identType, string name, IEnumerable<string> identities)
        {
            IdentType = identType;
            Name = name;
            Identities = identities;
        }

        public IdentType IdentType { get; }
        public string Name { get; }
        public IEnumerable<string> Identities { get; }
    }
}
