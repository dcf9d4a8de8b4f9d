using System;
using System.Collections.Generic;
using HeadExtension.Core.Models;

namespace HeadExtension.Core.Services
{
    /// <summary>
    /// Stores a batch of endpoints fetched from the radio and announces the groups in it.
    /// </summary>
    public interface IEndpointsAdder
    {
        event EventHandler<GroupEventArgs> GroupChanged;
        event EventHandler<EventArgs<IEnumerable<GroupItemModel>>> ZoneWorkgroupsSupplementEvent;
        event EventHandler CurrentGroupSynced;

        void AddEndpoints(Endpoints endpoints, int syncIndex);
    }
}
