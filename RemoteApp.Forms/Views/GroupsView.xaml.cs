using System;
using HeadExtension.Core.Models;
using HeadExtension.Core.ViewModels;
using RemoteApp.Forms.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace RemoteApp.Forms.Views
{
    /// <summary>
    /// Groups Content View
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupsView : AppContentView
    {
        private readonly GroupsViewModel _groupsViewModel;

        /// <summary>
        /// Groups Content View constructor
        /// </summary>
        public GroupsView()
        {
            InitializeComponent();
            // Resolved before BindingContext is set so the Groups binding finds its source.
            _groupsViewModel = Injection.Resolve<GroupsViewModel>();
            BindingContext = _groupsViewModel;
        }

        /// <summary>
        /// Method responsible for handling user click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private async void OnItemSelected(object sender, EventArgs args)
        {
            // The sender is the tapped row's StackLayout, whose BindingContext is that row's
            // GroupItemViewModel; the cast throws if the template's item type changes. Being async
            // void, exceptions here are not returned to any caller.
            await _groupsViewModel.SetSelectedItem((GroupItemViewModel)((BindableObject)sender).BindingContext);
        }
    }
}
