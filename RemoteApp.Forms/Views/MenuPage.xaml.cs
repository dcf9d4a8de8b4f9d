using System;
using System.Collections.Generic;
using System.ComponentModel;
using HeadExtension.Core.ViewModels;
using RemoteApp.Forms.Models;
using RemoteApp.Forms.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RemoteApp.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DesignTimeVisible(false)]
    public partial class MenuPage : ContentPage
    {
        /// <summary>
        /// Fixed menu entries in display order; the first one is preselected below.
        /// </summary>
        List<HomeMenuItem> menuItems;

        /// <summary>
        /// Looked up on every access, so the application's current main page must be a MainPage
        /// whenever a menu event fires; otherwise reading this throws.
        /// </summary>
        private MainPage RootPage
        {
            get
            {
                if (Application.Current.MainPage is MainPage mainPage)
                {
                    return mainPage;
                }
                else
                {
                    throw new InvalidOperationException("MainPage was not of type MainPage");
                }
            }
        }

        public MenuPage()
        {
            InitializeComponent();

            BindingContext = Injection.Resolve<MenuViewModel>();

            menuItems = new List<HomeMenuItem>
            {
                new HomeMenuItem {Id = MenuItemType.PushToTalk, Title="Push To Talk", Icon = "Menu.icon_radio.png" },
                new HomeMenuItem {Id = MenuItemType.Settings, Title="Settings", Icon = "Menu.icon_settings.png"},
                new HomeMenuItem {Id = MenuItemType.Help, Title="Help", Icon = "Menu.icon_help.png"},
                new HomeMenuItem {Id = MenuItemType.About, Title="About", Icon = "Menu.icon_info.png"},
            };

            ListViewMenu.ItemsSource = menuItems;
            // Preselected before the ItemSelected handler is attached, so this initial selection
            // triggers no navigation.
            ListViewMenu.SelectedItem = menuItems[0];
            ListViewMenu.ItemSelected += async (sender, e) =>
            {
                // Selection can be reported as null, and then there is nothing to navigate to.
                if (e.SelectedItem == null)
                    return;
                // The item's enum Id is converted to its integer value for NavigateFromMenu.
                var id = (int)((HomeMenuItem)e.SelectedItem).Id;
                await RootPage.NavigateFromMenu(id);
            };

            // Tapping the item that is already selected does not change the selection, so no
            // navigation runs; in that case this handler sets IsPresented to false on the root
            // page.
            ListViewMenu.ItemTapped += (sender, e) =>
            {
                if ((e.Item as HomeMenuItem).Id == (ListViewMenu.SelectedItem as HomeMenuItem).Id)
                    RootPage.IsPresented = false;
            };
        }
    }
}
