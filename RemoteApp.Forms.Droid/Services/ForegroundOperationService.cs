/*
 * Runs an Android started service that, on its start action, moves into the foreground with an
 * ongoing notification, holds a partial wake lock and a full Wi-Fi lock, and subscribes to the
 * PTT-over-RTP call events. While the app is not active, an incoming individual call either starts
 * the main activity directly (before Android Q) or posts a high-priority call notification. That
 * notification's buttons and full-screen intent send accept, reject or show actions back into
 * OnStartCommand on this same service. Those actions open the main activity or pass the answer to
 * the PTT service, then cancel the call notification, which is also cancelled when the call state
 * falls to NotConnected or Idle. The notification manager and both channels are set up lazily once
 * and shared by the two notifications, and OnDestroy releases the locks and removes the handlers.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using AndroidX.Core.App;
using HeadExtension.Core;
using HeadExtension.Core.Models;
using HeadExtension.Core.Services;
using RemoteApp.Forms.Services;
using Serilog;
using Serilog.Core;
using System;

namespace RemoteApp.Forms.Droid.Services
{
    [Service(Name = ServiceName)]
    public class ForegroundOperationService : Service
    {
        /// <summary>
        /// The Name in the Service attribute, so callers can build intents from this constant.
        /// </summary>
        public const string ServiceName = "com.dorsazo.unifiedvehicle.ForegroundOperationService";
        /// <summary>
        /// OnStartCommand compares these action strings, and the call notification's PendingIntents
        /// carry the accept, reject and show actions back to this service.
        /// </summary>
        public const string StartActionKey = "com.dorsazo.unifiedvehicle.ForegroundOperationService.action.START_SERVICE";
        public const string AcceptCallActionKey = "com.dorsazo.unifiedvehicle.ForegroundOperationService.action.ACCEPT_CALL";
        public const string RejectCallActionKey = "com.dorsazo.unifiedvehicle.ForegroundOperationService.action.REJECT_CALL";
        public const string ShowIncommingCallActionKey = "com.dorsazo.unifiedvehicle.ForegroundOperationService.action.SHOW_INCOMMING_CALL";

        // A background channel is required from Android O+ (26)
        private const string BackgroundChannelId = "GartenoUnifiedVehcileBackgroundChannelId";
        private const string BackgroundChannelName = "Garteno Unified Vehicle Background Service";
        private const string BackgroundChannelDescription = "Channel for Unified Vehicle background service notifications.";
        private const string BackgroundNotificationTitle = "Background Operation";
        private const string BackgroundNotificationDescription = "You will get calls while connected";
        /// <summary>
        /// The foreground and call notifications use different ids, so cancelling the call
        /// notification by its id leaves the foreground notification in place.
        /// </summary>
        private const int BackgroundServiceNotificationId = 1000;  // Notification unique ID

        // Incoming Call Notification Channel
        private const string IncomingCallChannelId = "GartenoUnifiedVehcileIncomingCallChannelId";
        private const string IncomingCallChannelName = "Garteno Unified Vehicle Incoming Call";
        private const string IncomingCallChannelDescription = "Channel for Unified Vehicle call notifications.";
        private const string IncomingCallNotificationDescription = "Incoming Individual Call";
        private const int IndividualCallNotificationId = 1001;


        /// <summary>
        /// Android reads this as alternating off and on durations in milliseconds: no initial
        /// delay, then 1000 ms vibrations separated by 500 ms pauses. It is set both on the call
        /// channel and on the call notification itself.
        /// </summary>
        long[] IndividualCallVibrationPattern = new long[] { 0, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000, 500, 1000 };

        private ILogger _logger;

        private IAppState _appState;
        private IPttOverRtp _pttOverRtp;
        private PowerManager.WakeLock _wakeLock;
        private WifiManager.WifiLock _wifiLock;
        private NotificationManager _manager;
        private Notification _notification;
        /// <summary>
        /// Guards CreateNotificationChannel so that the manager lookup and channel creation run
        /// once per service instance.
        /// </summary>
        private bool _channelInitialized = false;
        /// <summary>
        /// Set at the end of OnStart and never cleared, so the start work runs at most once for
        /// each service instance.
        /// </summary>
        private bool _isStarted = false;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // A sticky restart delivers a null intent, which matches no action and does nothing.
            if (intent?.Action == StartActionKey)
            {
                // A repeated start action is ignored. Running OnStart again would subscribe the
                // handlers a second time, so each call event would be handled twice.
                if (_isStarted == false)
                {
                    OnStart();
                }
            }
            else if (intent?.Action == ShowIncommingCallActionKey)
            {
                // This action comes from the full-screen intent. It brings MainActivity forward
                // and removes the call notification.
                ApplicationContext.StartActivity(BuildIntentToShowMainActivity());
                ClearNotification();
            }
            else if (intent?.Action == AcceptCallActionKey)
            {
                ApplicationContext.StartActivity(BuildIntentToShowMainActivity());
                // Only the start action sets _pttOverRtp; in a service made anew without it there
                // is no call to accept or reject.
                _pttOverRtp?.AcceptIndividualCall();
                ClearNotification();
            }
            else if (intent?.Action == RejectCallActionKey)
            {
                // Rejecting does not open the activity; it only forwards the rejection and removes
                // the notification.
                _pttOverRtp?.RejectIndividualCall();
                ClearNotification();
            }

            // Returned for every action, including unknown ones, so Android may recreate the
            // service after killing it.
            return StartCommandResult.Sticky;
        }

        private void OnStart()
        {
            // The logger is only created on the start action, and OnStart is its only user here.
            _logger = Injection.Resolve<Logger>().ForContext(GetType());

            // Prepare foreground service notify
            RegisterForegroundService();

            // Prepare WakeLock to keep tablet awake during communication
            if (_wakeLock == null)
            {
                PowerManager powerManager = (PowerManager)ApplicationContext.GetSystemService(PowerService);
                _wakeLock = powerManager.NewWakeLock(WakeLockFlags.Partial, "ServiceWakeLock");
            }

            // Each lock is acquired once per instance because of the _isStarted guard, and
            // OnDestroy releases it.
            _wakeLock.Acquire();

            if (_wifiLock == null)
            {
                WifiManager wifiManager = (WifiManager)ApplicationContext.GetSystemService(WifiService);
                _wifiLock = wifiManager.CreateWifiLock(WifiMode.Full, "WifiLock");
            }

            _wifiLock.Acquire();

            _appState = Injection.Resolve<IAppState>();
            _pttOverRtp = Injection.Resolve<IPttOverRtp>();
            // These subscriptions are the only source of call events for this service, and
            // OnDestroy removes both.
            _pttOverRtp.IncomingCall += OnIncomingCall;
            _pttOverRtp.CallStateChanged += OnCallStateChanged;

            _isStarted = true;

            _logger.Debug("Service Started");
        }

        private void OnIncomingCall(object sender, IncomingCallEventArgs e)
        {
            // Nothing happens while the app is active, and nothing happens for non-individual
            // calls.
            if (_appState.Active == false)
            {
                if (e.IdentType.Equals(IdentType.Individual))
                {
                    // From Android Q on, apps in the background are restricted from starting
                    // activities, so a full-screen call notification is posted instead.
                    if (Build.VERSION.SdkInt < BuildVersionCodes.Q)
                    {
                        ApplicationContext.StartActivity(BuildIntentToShowMainActivity());
                    } 
                    else
                    { 
                        // _manager is already set here, because RegisterForegroundService ran
                        // CreateNotificationChannel in OnStart before this handler was subscribed.
                        _manager.Notify(IndividualCallNotificationId, CreateIndividualCallNotification(e.Name));
                    }
                }
            }
        }

        /// <summary>
        /// The call notification is removed once the call drops to NotConnected or Idle, so it
        /// does not stay after the call ends.
        /// </summary>
        private void OnCallStateChanged(object sender, EventArgs e)
        {
            CallState state = _pttOverRtp.CallState;
            switch (state)
            {
                case CallState.NotConnected:
                case CallState.Idle:
                    ClearNotification();
                    break;
                default:
                    break;
            }
        }

        private void RegisterForegroundService()
        {
            // On API 26 and above, the channel must exist before a notification is posted to it.
            CreateNotificationChannel();
            Intent notificationIntent = BuildIntentToShowMainActivity();

            // UpdateCurrent keeps one PendingIntent for request code 0 and refreshes its extras on
            // each call.
            PendingIntent pendingIntent =
                PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.UpdateCurrent);

            // SetSound(null) and SetDefaults(0) keep the notification silent. On API 26 and above,
            // the background channel's null sound also applies.
            var builder = new NotificationCompat.Builder(Application.Context, BackgroundChannelId)
                 .SetContentTitle(BackgroundNotificationTitle)
                 .SetContentText(BackgroundNotificationDescription)
                 .SetContentIntent(pendingIntent)
                 .SetOngoing(true)
                 .SetSound(null)
                 .SetSmallIcon(Resource.Drawable.notificationicon)
                 .SetLargeIcon(BitmapFactory.DecodeResource(Application.Context.Resources, Resource.Drawable.Icon))
                 .SetDefaults(0);
   
            _notification = builder.Build();

            // This promotes the service to the foreground with the ongoing notification under id
            // 1000.
            StartForeground(BackgroundServiceNotificationId, _notification);
        }

        private Notification CreateIndividualCallNotification(string name)
        {
            CreateNotificationChannel();

            // Each action targets this service with its own action string and request code (1, 2
            // or 3), so the three PendingIntents stay distinct. Tapping one delivers its intent to
            // OnStartCommand.
            Intent acceptCallIntent = new Intent(this, GetType());
            acceptCallIntent.SetAction(AcceptCallActionKey);
            var acceptCallPendingIntent = PendingIntent.GetService(this, 1, acceptCallIntent, PendingIntentFlags.UpdateCurrent); 
            
            Intent rejectCallIntent = new Intent(this, GetType());
            rejectCallIntent.SetAction(RejectCallActionKey);
            var rejectCallPendingIntent = PendingIntent.GetService(this, 2, rejectCallIntent, PendingIntentFlags.UpdateCurrent);

            Intent fullScreenIntent = new Intent(this, GetType());
            fullScreenIntent.SetAction(ShowIncommingCallActionKey);
            // The full-screen intent points at the service rather than at an activity. The service
            // then starts MainActivity when it handles the show action.
            var fullScreenPendingIntent = PendingIntent.GetService(this, 3, fullScreenIntent, PendingIntentFlags.UpdateCurrent);

            // SetOngoing(true) together with SetAutoCancel(false) keeps the notification shown
            // until ClearNotification cancels it by id.
            var builder = new NotificationCompat.Builder(Application.Context, IncomingCallChannelId)
                 .SetVisibility((int)NotificationVisibility.Public)
                 .SetSmallIcon(Resource.Drawable.icon_w)
                 .SetLargeIcon(GetPersonIcon())
                 .AddAction(Resource.Drawable.ic_call_reject, "DISMISS", rejectCallPendingIntent)
                 .AddAction(Resource.Drawable.ic_call_accept, "ANSWER", acceptCallPendingIntent)
                 .SetPriority((int)NotificationPriority.Max)
                 .SetOngoing(true)
                 .SetAutoCancel(false)
                 .SetCategory(Notification.CategoryCall) // Sets the notification category for better Doze mode handling
                 .SetFullScreenIntent(fullScreenPendingIntent, /*highPriority=*/ true)
                 .SetVibrate(IndividualCallVibrationPattern)
                 .SetContentText(IncomingCallNotificationDescription)
                 .SetContentTitle(name);

            return builder.Build(); 
        }
        
        private void CreateNotificationChannel()
        {
            if (_channelInitialized)
            {
                return;
            }

            // The manager is fetched on every API level, because Notify and Cancel need it even
            // where channels do not exist.
            _manager = (NotificationManager)Application.Context.GetSystemService(NotificationService);

            // Notification channels are new in API 26 (and not a part of the
            // support library). Create a notification channel.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                _manager.CreateNotificationChannel(CreateBackgroundNotificationChannel());
                _manager.CreateNotificationChannel(CreateIncomingCallChannel());
            }

            _channelInitialized = true;
        }

        private NotificationChannel CreateBackgroundNotificationChannel()
        {
            // Default importance and no sound or badge keep the persistent service notification
            // unobtrusive.
            var channel = new NotificationChannel(
                BackgroundChannelId,
                new Java.Lang.String(BackgroundChannelName),
                NotificationImportance.Default)
            {
                Description = BackgroundChannelDescription
            };

            channel.SetSound(null, null);
            channel.SetShowBadge(false);

            return channel;
        }

        private NotificationChannel CreateIncomingCallChannel()
        {
            // High importance allows the call notification to appear as a heads-up alert.
            var channel = new NotificationChannel(
                IncomingCallChannelId,
                new Java.Lang.String(IncomingCallChannelName),
                NotificationImportance.High)
            {
                Description = IncomingCallChannelDescription
            };

            channel.EnableVibration(true);
            channel.SetVibrationPattern(IndividualCallVibrationPattern);
            channel.ShouldVibrate();

            return channel;
        }

        /// <summary>
        /// Only the call notification is cancelled; the foreground notification stays while the
        /// service runs. A service made anew by a notification action has no manager yet.
        /// </summary>
        private void ClearNotification()
        {
            CreateNotificationChannel();
            _manager.Cancel(IndividualCallNotificationId);
        }

     
        /// <summary>
        /// NewTask is required because this intent is started from the application context rather
        /// than from an activity. The Main and Launcher pair with ReorderToFront brings an existing
        /// MainActivity forward.
        /// </summary>
        private Intent BuildIntentToShowMainActivity()
        {
            var notificationIntent = new Intent(this, typeof(MainActivity));
            notificationIntent.SetFlags(ActivityFlags.NewTask | ActivityFlags.BroughtToFront | ActivityFlags.ReorderToFront);
            notificationIntent.SetAction(Intent.ActionMain);
            notificationIntent.AddCategory(Intent.CategoryLauncher);

            return notificationIntent;
        }

        private Bitmap GetPersonIcon()
        {
            Bitmap bitmap = BitmapFactory.DecodeResource(Application.Context.Resources, Resource.Drawable.person);

            // Translucency is applied only on API 23 and above; older versions get the plain
            // decoded bitmap.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // An alpha of 137 out of 255 gives about 54% opacity.
                bitmap = MakeTransparent(bitmap, 137);
            }

            return bitmap;
        }

        /// <summary>
        /// Draws src onto a new ARGB_8888 bitmap of the same size that has been cleared to fully
        /// transparent. The paint's alpha scales every pixel, so an opaque pixel ends up with alpha
        /// 137.
        /// </summary>
        private Bitmap MakeTransparent(Bitmap src, int alpha)
        {
            int width = src.Width;
            int height = src.Height;
            Bitmap transBitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(transBitmap);
            canvas.DrawARGB(0, 0, 0, 0);
            Paint paint = new Paint();
            paint.Alpha = alpha;
            canvas.DrawBitmap(src, 0, 0, paint);
            return transBitmap;
        }

        /// <summary>
        /// _pttOverRtp is assigned only by OnStart, so a service started by another action has
        /// nothing to unsubscribe.
        /// </summary>
        public override void OnDestroy()
        {
            // The null-conditionals cover a service that was destroyed without ever receiving the
            // start action.
            _wakeLock?.Release();
            _wifiLock?.Release();
            if (_pttOverRtp != null)
            {
                _pttOverRtp.IncomingCall -= OnIncomingCall;
                _pttOverRtp.CallStateChanged -= OnCallStateChanged;
            }
            base.OnDestroy();
        }

        /// <summary>
        /// Returning null makes the service unbindable; it is driven only through started intents.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }
    }

}
