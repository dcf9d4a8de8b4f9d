/*
 * Keeps the observable list of group rows for the RTP layer's current zone and radio; every full
 * pull ends the list with a placeholder row. PullGroups rebuilds the list on connect, on
 * disconnect, on zone change, and at construction when already connected. Supplement events from
 * the groups provider add rows for the current zone whose GroupId is not yet listed. After each
 * change, SelectGroup marks the row that matches the RTP layer's current group. Selecting a row
 * ends any call in progress and asks the RTP layer to switch groups, with ChangingToGroup set on
 * that row while the switch runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using HeadExtension.Core.Models;
using HeadExtension.Core.Services;
using Resources = HeadExtension.Core.Properties.Resources;
using EventArgs = System.EventArgs;

namespace HeadExtension.Core.ViewModels
{
    public class GroupsViewModel : BaseViewModel
    {
        private readonly IGroupsProvider _groupsProvider;
        private readonly IPttOverRtp _pttOverRtp;
        private readonly ILogger _logger;
        private readonly IColorsService _colorsService;
        /// <summary>
        /// Placeholder row added last by every pull. Its ids stay at their defaults, and it is
        /// skipped by the duplicate check, by row selection and by unsubscribing.
        /// </summary>
        private readonly GroupItemViewModel _dummyGroup;
        private ObservableCollection<GroupItemViewModel> _groups = new ObservableCollection<GroupItemViewModel>();
        /// <summary>
        /// Held while PullGroups empties and refills the list.
        /// </summary>
        private readonly object _groupLock = new object();

        public GroupsViewModel(IGroupsProvider groupsProvider, IPttOverRtp pttOverRtp,
            ILogger logger, IColorsService colorsService, INavigationService navigationService) : base(navigationService)
        {
            _groupsProvider = groupsProvider;
            _pttOverRtp = pttOverRtp;
            _logger = logger;
            _colorsService = colorsService;
            _dummyGroup = new GroupItemViewModel(_groupsProvider, _pttOverRtp, _colorsService, navigationService);

            _pttOverRtp.ZoneChanged += PttOverRtp_ZoneChanged;
            _groupsProvider.ZoneWorkgroupsSupplementEvent += GroupsProvider_ZoneWorkgroupsSupplementEvent;

            _pttOverRtp.Connected += PttOverRtp_Connected;
            _pttOverRtp.Disconnected += PttOverRtp_Disconnected;
            
            // Loads the list at once when already connected; otherwise the list stays empty until
            // Connected or ZoneChanged fires.
            if (_pttOverRtp.IsConnected())
            {
                PullGroups();
            }
        }

        private void PttOverRtp_Connected(object sender, EventArgs e)
        {
            PullGroups();
        }

        /// <summary>
        /// When the call state is NotConnected, the pull skips the provider, and the list holds
        /// only the placeholder.
        /// </summary>
        private void PttOverRtp_Disconnected(object sender, EventArgs e)
        {
            PullGroups();
        }

        private void GroupsProvider_ZoneWorkgroupsSupplementEvent(object sender, EventArgs<IEnumerable<GroupItemModel>> e)
        {
            // Copied to a list so the sequence is enumerated once and can be counted, tested and
            // read from the front.
            var modelList = e.Data.ToList();
            _logger.Debug($"Zone workgroups supplement changed: {modelList.Count} groups");

            if (!modelList.Any())
            {
                return;                
            }
            
            var first = modelList.First();

            // Only the first entry is compared with the current zone and radio; a supplement whose
            // first entry is for another zone or radio is ignored entirely.
            if (first.ZoneId != _pttOverRtp.CurrentZoneId || first.RadioId != _pttOverRtp.CurrentRadioId)
            {
                return;
            }
            
            var mapper = GroupItemViewModel.MapFromGroupItem(this,
                _groupsProvider,
                _pttOverRtp,
                _colorsService,
                _navigationService);

            // (naively) add all groups that don't exist
            var newGroups = modelList
                .Select(mapper)
                .OrderBy((g) => g.GroupId);

            foreach (var newGroup in newGroups)
            {
                var exists = false;
                // Rows are matched by GroupId alone, with a linear scan of the list for each new
                // group.
                for (var i = 0; i < _groups.Count; i++)
                {
                    var existingGroup = _groups[i];

                    // still inserting groups rather than updating because of the sorting
                    
                    if (existingGroup == _dummyGroup)
                    {
                        continue;
                    }

                    if (existingGroup.GroupId != newGroup.GroupId)
                    {
                        continue;
                    }

                    exists = true;
                    break;
                }

                if (!exists)
                {
                    // Inserting before the last item keeps the placeholder at the end. New rows
                    // are sorted among themselves but go after the existing rows: with rows 10, 30
                    // and the placeholder, adding 20 gives 10, 30, 20, placeholder.
                    _groups.Insert(_groups.Count - 1, newGroup);
                }
                else
                {
                    // The row already listed stays, so the new one is thrown away.
                    newGroup.UnsubscribeEvents();
                }
            }

            // Recomputed so that an added row matching the current group is highlighted.
            SelectGroup();            
        }

        private void PttOverRtp_ZoneChanged(object sender, EventArgs e)
        {
            _logger.Debug("Zone changed: " + _pttOverRtp.CurrentZoneId);
            PullGroups();
        }

        public ObservableCollection<GroupItemViewModel> Groups
        {
            get => _groups;
            set => SetProperty(ref _groups, value);
        }

        public virtual IAsyncCommand<GroupItemViewModel> ItemSelectedCommand =>
            new AsyncCommand<GroupItemViewModel>(SetSelectedItem, nameof(SetSelectedItem), _logger);

        private void PullGroups()
        {
            // connection not established yet

            if (_pttOverRtp.CurrentRadioId == null)
            {
                // Without a radio id nothing is pulled, and the current rows stay as they are.
                return;
            }

            PullGroups(_pttOverRtp.CurrentZoneId, _pttOverRtp.CurrentRadioId);
        }

        public virtual void PullGroups(string zoneId, string radioId)
        {
            var newGroups = new List<GroupItemViewModel>();

            // When not connected, only the placeholder is added below.
            if (_pttOverRtp.CallState != CallState.NotConnected)
            {
                newGroups.AddRange(
                    _groupsProvider.GetGroups(zoneId ?? string.Empty, radioId ?? string.Empty)
                        .Select(GroupItemViewModel.MapFromGroupItem(this,
                            _groupsProvider,
                            _pttOverRtp,
                            _colorsService,
                            _navigationService))
                        .OrderBy((g) => g.GroupId));
            }
            
            _logger.Debug($"PullGroups: {newGroups.Count} groups available");
            newGroups.Add(_dummyGroup);

            // Filling the same collection in place means bindings keep the same instance and get
            // per-item change notices.
            lock (_groupLock)
            {
                // The collection is refilled in place, so bindings keep the same instance and get
                // per-item change notices. The rows thrown away are unsubscribed; the placeholder
                // is kept.
                foreach (var group in Groups.Where(g => g != _dummyGroup))
                {
                    group.UnsubscribeEvents();
                }
                Groups.Clear();
                foreach (var group in newGroups)
                {
                    Groups.Add(group);
                }

                // More than five rows, placeholder included, only writes a console line; every row
                // is still kept.
                if (Groups.Count > 5)
                {
                    Console.WriteLine("Too Many Groups");
                }
                SelectGroup();
            }
        }

        public virtual void SelectGroup()
        {
            // With no current group, every row keeps its current ItemSelected value.
            if (_pttOverRtp.CurrentGroup == null)
            {
                return;
            }

            foreach (var groupVm in Groups)
            {
                groupVm.ItemSelected = groupVm.GroupId == _pttOverRtp.CurrentGroup.GroupId
                                       && groupVm.ZoneId == _pttOverRtp.CurrentGroup.ZoneId
                                       && groupVm.RadioId == _pttOverRtp.CurrentGroup.RadioId;
            }
        }

        public async Task SetSelectedItem(GroupItemViewModel selectedGroup)
        {
            // Null, the placeholder and the already selected row do nothing, so tapping the
            // current group does not end its call.
            if (selectedGroup == null || selectedGroup == _dummyGroup || selectedGroup.ItemSelected)
            {
                return;
            }

            // Only the tapped row is flagged; every other row's flag is cleared in case an earlier
            // switch left it set.
            selectedGroup.ChangingToGroup = true;
            foreach (var group in Groups)
            {
                if (group != selectedGroup)
                {
                    group.ChangingToGroup = false;
                }
            }

            // Any call in progress is ended before the group changes.
            if (_pttOverRtp.IsInCall(_pttOverRtp.CallState))
            {
                await _pttOverRtp.EndCall();
            }

            // Only the zone and group ids are passed; RadioId is not.
            await _pttOverRtp.SetCurrentGroup(selectedGroup.ZoneId, selectedGroup.GroupId);

            selectedGroup.ChangingToGroup = false;
        }

        /// <summary>
        /// Removes the row and detaches its event handlers so the services drop it.
        /// </summary>
        protected void RemoveGroup(GroupItemViewModel group)
        {
            Groups.Remove(group);
            group.UnsubscribeEvents();
        }
    }
}
