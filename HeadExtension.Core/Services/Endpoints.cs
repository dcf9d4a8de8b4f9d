using System.Collections.Generic;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// Carries one batch of endpoints for a zone on a radio. EndpointsAdder turns each member into
    /// a stored workgroup whose ID is the member's Index. Members may be null.
    /// </summary>
    public class Endpoints
    {
        public Endpoints(string zoneId, string zoneLabel, string radioId, List<Endpoint> members, int totalCount)
        {
            ZoneId = zoneId;
            ZoneLabel = zoneLabel;
            Members = members;
            RadioId = radioId;
            TotalCount = totalCount;
        }

        public string ZoneId { get; }
        public string ZoneLabel { get; }
        public string RadioId { get; }
        public List<Endpoint> Members { get; }
        public int TotalCount { get; }
    }
}
