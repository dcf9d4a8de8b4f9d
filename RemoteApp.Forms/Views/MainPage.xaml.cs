/*
 * A master-detail shell that builds one navigation page per menu id on first use, caches it, and
 * swaps it into the detail pane when that id is chosen. The push-to-talk page already in Detail is
 * cached at construction, so it is reused rather than rebuilt. On appearing it asks for audio
 * recording permission if not yet allowed, then starts the view model; on disappearing it stops
 * it.
 */
using System;
using System.Collections.Generic;
using HeadExtension.Core.Services;
using HeadExtension.Core.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using RemoteApp.Forms.Services;

namespace RemoteApp.Forms.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainPage : MasterDetailPage
	{
		private readonly IPermissionsService _permissionsService;
		private readonly Func<PttPage> _pttPageFactory;
		private readonly Func<SettingsPage> _settingsPageFactory;
		private readonly Func<HelpPage> _helpPageFactory;
		private readonly Func<AboutPage> _aboutPageFactory;
		private readonly MainViewModel _mainViewModel;

		/// <summary>
		/// Each page is created at most once and reused on later navigation to the same id.
		/// </summary>
		private readonly Dictionary<int, NavigationPage> MenuPages = new Dictionary<int, NavigationPage>();
		public MainPage(IPermissionsService permissionsService, Func<PttPage> pttPageFactory, Func<SettingsPage> settingsPageFactory, MainViewModel viewModel, Func<HelpPage> helpPageFactory, Func<AboutPage> aboutPageFactory)
		{
			InitializeComponent();

			_mainViewModel = viewModel;
 
			_permissionsService = permissionsService;
			_pttPageFactory = pttPageFactory;
			_settingsPageFactory = settingsPageFactory;
			_helpPageFactory = helpPageFactory;
			_aboutPageFactory = aboutPageFactory;

			MasterBehavior = MasterBehavior.SplitOnPortrait;

			// The cast throws if the XAML-defined Detail is not a NavigationPage.
			MenuPages.Add((int)MenuItemType.PushToTalk, (NavigationPage)Detail);
		}

		public async Task NavigateFromMenu(int id)
		{
			if (!MenuPages.ContainsKey(id))
			{
				switch (id)
				{
					case (int)MenuItemType.PushToTalk:
						MenuPages.Add(id, new NavigationPage(_pttPageFactory.Invoke()));
						break;
					case (int)MenuItemType.Settings:
						MenuPages.Add(id, new NavigationPage(_settingsPageFactory.Invoke()));
						break;
					case (int)MenuItemType.Help:
						MenuPages.Add(id, new NavigationPage(_helpPageFactory.Invoke()));
						break;
					case (int)MenuItemType.About:
						MenuPages.Add(id, new NavigationPage(_aboutPageFactory.Invoke()));
						break;
				}
			}

			// An id that matches no case is never added, so this indexer throws
			// KeyNotFoundException.
			var newPage = MenuPages[id];

			if (newPage != null && Detail != newPage)
			{
				Detail = newPage;

				if (Device.RuntimePlatform == Device.Android)
					await Task.Delay(100);

				IsPresented = false;
			}
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

			// OnStart runs after this whatever the result of the request.
			if (!await _permissionsService.AudioRecordAllowedAsync())
			{
				await _permissionsService.RequestRecordAudio();
			}

			_mainViewModel.OnStart();
		}

		protected override void OnDisappearing()
		{
			// The view model is stopped before the base call, the reverse of OnAppearing, where
			// OnStart runs last.
			_mainViewModel.OnStop();

			base.OnDisappearing();
		}

	}
}
