// Stands in for the radio's channel list (comms selector entries): read from a text file, one entry a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeadExtension.Core.Protobuf;

namespace RadioStandIn
{
    /// <summary>
    /// Lines are "LABEL | URI [URI ...]"; a line starting with "unicast " is an individual entry;
    /// blank lines and lines starting with '#' are skipped.
    /// </summary>
    public static class GroupList
    {
        private const string _unicastPrefix = "unicast ";

        public static List<CommsEndpoint> Read(string path)
        {
            var entries = new List<CommsEndpoint>();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                var reach = Reach.Multicast;
                if (line.StartsWith(_unicastPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    reach = Reach.Unicast;
                    line = line.Substring(_unicastPrefix.Length);
                }

                var parts = line.Split('|');
                if (parts.Length != 2 || parts[0].Trim().Length == 0)
                {
                    throw new FormatException($"{path}: expected 'LABEL | URI [URI ...]' but found '{raw}'");
                }
                entries.Add(new CommsEndpoint
                {
                    Reach = reach,
                    Label = parts[0].Trim(),
                    Uris = parts[1].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                });
            }
            if (!entries.Any(e => e.Reach != Reach.Unicast))
            {
                throw new FormatException($"{path}: no talk group");
            }
            return entries;
        }
    }
}
