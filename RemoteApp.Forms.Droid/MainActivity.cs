/*
 * Hosts the Xamarin.Forms app in a portrait-only activity. It passes the Android registrations
 * into App, asks to be exempt from battery optimisation and prepares intents for a foreground
 * service. Each start activates the app state, starts the service if preferences allow, and
 * subscribes to error and background-operation messages. OnStop reverses the subscriptions and
 * deactivates the app state. If a call is active while the keyguard is locked, the activity shows
 * over the lock screen and finishes once the call returns to Idle or NotConnected.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using HeadExtension.Core.Messages;
using HeadExtension.Core.Services;
using RemoteApp.Forms.Droid.Services;
using RemoteApp.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;
using Views = Android.Views;

namespace RemoteApp.Forms.Droid {
    [Activity(Label = "Garteno Unified Vehicle Remote", Icon = "@mipmap/icon_launcher", Theme = "@style/MainTheme",
        MainLauncher = true,
        ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation,
        ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class MainActivity : FormsAppCompatActivity {
        /// <summary>
        /// Null until the first OnStart resolves it, which is why OnDestroy checks it before
        /// detaching the handler.
        /// </summary>
        private IPttOverRtp _pttOverRtp;
        private IAppState _appState;
        /// <summary>
        /// Both intents are built once in OnCreate. The stop intent carries no action; StopService
        /// only needs the service component.
        /// </summary>
        private Intent _startServiceIntent;
        private Intent _stopServiceIntent;

        protected override void OnCreate(Bundle savedInstanceState) {
            // These must be assigned before base.OnCreate, which inflates the tab bar and toolbar
            // layouts.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            // The activity itself is passed as the Context, so registrations such as the Wi-Fi
            // service keep a reference to it.
            LoadApplication(new App(injection => AndroidInjection.RegisterTypes(injection, this)));

            // Request permission to be able to run service in foreground
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M) {
                var packageName = PackageName;
                var pm = (PowerManager) GetSystemService(Context.PowerService);
                // While the app is not exempt, every OnCreate opens the system prompt asking the
                // user to allow ignoring battery optimisations for this package.
                if (!pm.IsIgnoringBatteryOptimizations(packageName)) {
                    var intent = new Intent();
                    intent.SetAction(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
                    intent.SetData(Android.Net.Uri.Parse("package:" + packageName));
                    StartActivity(intent);
                }
            }

            _startServiceIntent = new Intent(this, typeof(ForegroundOperationService));
            // The action marks this intent as a start request to the service.
            _startServiceIntent.SetAction(ForegroundOperationService.StartActionKey);
            _stopServiceIntent = new Intent(this, typeof(ForegroundOperationService));
        }

        protected override void OnStart() {
            base.OnStart();

            // Resolved again on every start rather than once in OnCreate.
            _pttOverRtp = Injection.Resolve<IPttOverRtp>();
            _appState = Injection.Resolve<IAppState>();
            _appState.Activate();

            var preferences = Injection.Resolve<IPreferences>();
            if (preferences.BackgroundOperationEnabled) {
                StartForegroundOperationService();
            }

            var messenger = Injection.Resolve<IMessenger>();
            // The activity is the subscriber key, and OnStop unsubscribes with the same key. Each
            // start/stop pair therefore holds exactly one subscription per message type.
            messenger.Subscribe<ErrorMessage>(this, OnError);
            messenger.Subscribe<BackgroundOperationChangeMessage>(this, OnBackgroundOperationChanged);

            // When the screen is locked we want to activate over the lock screen
            // if there is an RTP call either incoming or outgoing.
            if (_pttOverRtp.CallState != CallState.Idle &&
                _pttOverRtp.CallState != CallState.NotConnected &&
                IsScreenLocked()) {
                // Unlocking the screen if it is locked.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O) {
                    // API 26 and later use the activity methods; older versions fall back to the
                    // window flags below.
                    SetShowWhenLocked(true);
                    SetTurnScreenOn(true);
                    var keyguardManager = (KeyguardManager) GetSystemService(KeyguardService);
                    if (keyguardManager != null) {
                        keyguardManager.RequestDismissKeyguard(this, null);
                    }
                } else {
                    Window.AddFlags(Views.WindowManagerFlags.ShowWhenLocked |
                                    Views.WindowManagerFlags.TurnScreenOn |
                                    Views.WindowManagerFlags.DismissKeyguard);
                }
                
                // Finish activity when call ends
                _pttOverRtp = Injection.Resolve<IPttOverRtp>();
                // Attached only when a call is active and the screen is locked; OnCallStateChanged
                // detaches it once the call ends, and OnDestroy if the activity goes first. A
                // handler left from an earlier start is taken off, so it is attached once.
                _pttOverRtp.CallStateChanged -= OnCallStateChanged;
                _pttOverRtp.CallStateChanged += OnCallStateChanged;
            }

            // Turn on screen in case it is off.
            TurnScreenOn();
        }
        
        /// <summary>
        /// Ignores states other than Idle and NotConnected. When the call ends, it finishes the
        /// activity and clears the lock-screen settings made in OnStart.
        /// </summary>
        private void OnCallStateChanged(object sender, EventArgs e) {
            // The state is read from the service rather than the event arguments, so only the
            // current state decides.
            var callState = _pttOverRtp.CallState;
            if (callState != CallState.Idle && callState != CallState.NotConnected) {
                return;
            }
            
            // Detached before Finish, so further state changes cannot call Finish again on a
            // finishing activity.
            _pttOverRtp.CallStateChanged -= OnCallStateChanged;
            Finish();
            
            // Clear flags from OnStart
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O) {
                // Reset so a later start without an active call does not show over the lock
                // screen.
                SetShowWhenLocked(false);
                SetTurnScreenOn(false);
            } else {
                Window.ClearFlags(Views.WindowManagerFlags.ShowWhenLocked |
                                Views.WindowManagerFlags.TurnScreenOn |
                                Views.WindowManagerFlags.DismissKeyguard);
            }
        }

        protected override void OnStop() {
            var messenger = Injection.Resolve<IMessenger>();
            messenger.Unsubscribe<ErrorMessage>(this);
            messenger.Unsubscribe<BackgroundOperationChangeMessage>(this);

            // Null-conditional because the field is only assigned in OnStart.
            _appState?.Deactivate();

            base.OnStop();
        }

        /// <summary>
        /// Removes the call-state handler if OnCallStateChanged has not already done so, so the
        /// service does not keep calling into a destroyed activity.
        /// </summary>
        protected override void OnDestroy() {
            if (_pttOverRtp != null) {
                _pttOverRtp.CallStateChanged -= OnCallStateChanged;
            }
            base.OnDestroy();
        }

        private void OnError(ErrorMessage errorMessage) {
            // The toast is posted through RunOnUiThread, so it is shown on the UI thread whichever
            // thread published the message.
            RunOnUiThread(() => {
                Toast.MakeText(ApplicationContext, errorMessage.Message, ToastLength.Short).Show();
            });
        }

        private void OnBackgroundOperationChanged(BackgroundOperationChangeMessage message) {
            if (message.BackgroundOperationEnabled) {
                StartForegroundOperationService();
            } else {
                // Disabling background operation stops the service immediately; enabling it starts
                // it with the start action.
                StopService(_stopServiceIntent);
            }
        }

        private void StartForegroundOperationService() {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O) {
                // From API 26 a service started this way is expected by Android to promote itself
                // with StartForeground shortly after.
                StartForegroundService(_startServiceIntent);
            } else {
                StartService(_startServiceIntent);
            }
        }

        /// <summary>
        /// Is keyguard (lock screen) active?
        /// </summary>
        private bool IsScreenLocked() {
            var keyguardManager = ApplicationContext.GetSystemService(KeyguardService) as KeyguardManager;
            // True while the lock screen is showing, whether or not it is secured.
            return keyguardManager.IsKeyguardLocked;
        }

        private void TurnScreenOn() {
            var powerManager = ApplicationContext.GetSystemService(PowerService) as PowerManager;
            var isScreenOn = powerManager.IsInteractive;
            if (isScreenOn) {
                return;
            }

            // AcquireCausesWakeup turns the screen on as the lock is taken. OnAfterRelease resets
            // the user-activity timer on release, so the screen stays on for a while even though
            // the lock is released at once.
            var wakeLock = powerManager.NewWakeLock(
                WakeLockFlags.ScreenBright | 
                WakeLockFlags.AcquireCausesWakeup | 
                WakeLockFlags.OnAfterRelease, 
                "WakeLock");
            wakeLock.Acquire();
            wakeLock.Release();
        }

	    public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults) {
            // Forwards the result so permission requests made through Xamarin.Essentials can
            // complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
