/*
 * Holds one endpoint's URIs, label and index. A null URI list is replaced with an empty one, so
 * Uris is never null.
 */
using System;
using System.Collections.Generic;

namespace HeadExtension.Core.Services
{
    public class Endpoint
    {
        public Endpoint(List<string> uris, string label, int index)
        {
            Uris = uris == null ? new List<string>() : uris;
            Label = label;
            Index = index;
        }

        public List<string> Uris { get; }
        public string Label { get; }
        public int Index { get; }
    }
}
