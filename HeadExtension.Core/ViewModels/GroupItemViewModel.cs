/*
 * Represents one row of the group list. It holds the group's ids (GroupId, ZoneId, RadioId), its
 * display fields and its favourite flag, and derives a text colour from whether it is the selected
 * group and from the current call state. Three event subscriptions keep it current: the RTP
 * layer's group change recomputes ItemSelected, the RTP layer's call-state change refreshes
 * CallState, and the provider's group change reloads the fields when the event names this row.
 * Rows are normally built by MapFromGroupItem. Whoever discards a row must call UnsubscribeEvents,
 * or the shared services keep it attached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Input;
using HeadExtension.Core.Models;
using HeadExtension.Core.Services;
using Resources = HeadExtension.Core.Properties.Resources;

namespace HeadExtension.Core.ViewModels
{
    public  class GroupItemViewModel : BaseViewModel
    {
        /// <summary>
        /// Raised after the favourite toggle so the owner can close the options it shows for this
        /// row.
        /// </summary>
        public event EventHandler CloseGroupOptionsEvent;
        private readonly IGroupsProvider _groupsProvider;
        private readonly IPttOverRtp _pttOverRtp;
        private readonly IColorsService _colorsService;

        private string _lastTalker;
        private bool _isFavourited;
        /// <summary>
        /// GroupsViewModel.SetSelectedItem sets this flag while a switch to this group is running.
        /// </summary>
        private bool _changingToGroup;
        private bool _itemSelected;
        private Color _textColor;
        private CallState _callState;

        public GroupItemViewModel(IGroupsProvider groupsProvider, IPttOverRtp pttOverRtp,
            IColorsService colorsService, INavigationService navigationService) : base(navigationService)
        {
            _groupsProvider = groupsProvider;
            _pttOverRtp = pttOverRtp;
            _colorsService = colorsService;
            _pttOverRtp.GroupChanged += PttOverRtp_GroupChanged;
            _groupsProvider.GroupChanged += GroupsProvider_GroupChanged;

            _pttOverRtp.CallStateChanged += PttOverRtp_CallStateChanged; 
            // Reads the state at construction so the colour is right before any event.
            // ItemSelected is still false here, so TextColor starts as DarkGrey.
            SetCallState();
        }

        /// <summary>
        /// Each read of this property builds a new command.
        /// </summary>
        public virtual ICommand ChangeFavouriteStateCommand => new ActionCommand(UpdateFavouriteState);
        
        private string _name = "";
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string ZoneId { get; set; } = "";

        public string LastTalker
        {
            get => _lastTalker;
            set => SetProperty(ref _lastTalker, value);
        }

        public GroupsViewModel Parent { get; set; }

        /// <summary>
        /// Has no backing field, so the IsFavourited setter raises the change notice for it.
        /// </summary>
        public string FavouriteBtnText => !IsFavourited ? Resources.Favourite : Resources.Unfavourite;

        public Color TextColor
        {
            get => _textColor;
            private set => SetProperty(ref _textColor, value);
        }

        public bool ChangingToGroup
        {
            get => _changingToGroup;
            set => SetProperty(ref _changingToGroup, value);
        }

        public bool IsFavourited
        {
            get => _isFavourited;
            set
            {
                SetProperty(ref _isFavourited, value);
                // Raised on every assignment, even when the value is unchanged.
                OnPropertyChanged(nameof(FavouriteBtnText));
            }
        }

        /// <summary>
        /// While this is null the row ignores provider group changes; see
        /// GroupsProvider_GroupChanged.
        /// </summary>
        public string RadioId { get; set; }

        public int GroupId { get; set; }

        public IEnumerable<string> Identities { get; set; }

        public bool ItemSelected
        {
            get => _itemSelected;
            set
            {
                SetProperty(ref _itemSelected, value);
                // Both selection and call state feed the colour, so each of their setters
                // recomputes it.
                SetTextColor();
            }
        }

        public CallState CallState
        {
            get => _callState;
            private set
            {
                SetProperty(ref _callState, value);
                SetTextColor();
            }
        }

        /// <summary>
        /// An unselected row is always dark grey. A selected row is green for InCallIdle and
        /// InCallReceiving, red for StartingCall, InCallWaitingForGoAhead and InCallTransmitting,
        /// and blue for any other state. For example, the selected row during InCallTransmitting is
        /// DarkRed.
        /// </summary>
        private void SetTextColor()
        {
            if (!ItemSelected)
            {
                TextColor = _colorsService.DarkGrey;
            }
            else
            {
                switch (CallState)
                {
                    case CallState.InCallIdle:
                        TextColor = _colorsService.DarkGreen;
                        break;
                    case CallState.InCallReceiving:
                        TextColor = _colorsService.DarkGreen;
                        break;
                    case CallState.InCallWaitingForGoAhead:
                    case CallState.StartingCall:
                        TextColor = _colorsService.DarkRed;
                        break;
                    case CallState.InCallTransmitting:
                        TextColor = _colorsService.DarkRed;
                        break;
                    default:
                        TextColor = _colorsService.DarkBlue;
                        break;
                }
            }
        }

        private void SetCallState()
        {
            CallState = _pttOverRtp.CallState;
        }

        private void UpdateFavouriteState()
        {
            // The provider is given only the row's Name, not its ids.
            _groupsProvider.UpdateFavouriteState(Name);

            OnCloseGroupOptionsEvent();
        }

        private void PttOverRtp_GroupChanged(object sender, EventArgs e)
        {
            // With no current group the selection is left as it is.
            if (_pttOverRtp.CurrentGroup == null)
            {
                return;
            }

            // A row is selected only when all three ids match, so the same GroupId in another zone
            // or radio stays unselected.
            ItemSelected = GroupId == _pttOverRtp.CurrentGroup.GroupId
                           && ZoneId == _pttOverRtp.CurrentGroup.ZoneId
                           && RadioId == _pttOverRtp.CurrentGroup.RadioId;
        }

        private void GroupsProvider_GroupChanged(object sender, GroupEventArgs e)
        {
            if (RadioId == null)
            {
                return;
            }

            if (e.GroupId == GroupId && e.ZoneId == ZoneId && e.RadioId == RadioId)
            {
                // The fields are reloaded from the provider; if the lookup returns null, the old
                // values stay.
                GroupItemModel currentGroup = _groupsProvider.GetGroup(GroupId, ZoneId, RadioId);
                if (currentGroup == null)
                {
                    return;
                }

                Name = currentGroup.Name;
                LastTalker = currentGroup.LastTalker;
                IsFavourited = currentGroup.IsFavourited;
            }
        }

        private void PttOverRtp_CallStateChanged(object sender, EventArgs e)
        {
            SetCallState();
        }
        
        private void OnCloseGroupOptionsEvent() => CloseGroupOptionsEvent?.Invoke(this, EventArgs.Empty);

        public void UnsubscribeEvents()
        {
            _pttOverRtp.GroupChanged -= PttOverRtp_GroupChanged;
            _groupsProvider.GroupChanged -= GroupsProvider_GroupChanged;
            _pttOverRtp.CallStateChanged -= PttOverRtp_CallStateChanged;
        }

        /// <summary>
        /// Returns a factory for LINQ Select. Every call of the factory creates a row that
        /// subscribes to events in its constructor, so rows that are built and then dropped need
        /// UnsubscribeEvents. The initializer runs after the constructor, so the ids are still at
        /// their defaults when the constructor reads the call state.
        /// </summary>
        public static Func<GroupItemModel, GroupItemViewModel> MapFromGroupItem(GroupsViewModel parent,
            IGroupsProvider groupsProvider,
            IPttOverRtp pttOverRtp,
            IColorsService colorsService,
            INavigationService navigationService) =>
            (groupItem) => new GroupItemViewModel(groupsProvider, pttOverRtp, colorsService, navigationService)
            {
                Name = groupItem.Name,
                GroupId = groupItem.GroupId,
                ZoneId = groupItem.ZoneId,
                RadioId = groupItem.RadioId,
                LastTalker = groupItem.LastTalker,
                IsFavourited = groupItem.IsFavourited,
                Parent = parent,
                Identities = groupItem.Identities
            };
    }
}
