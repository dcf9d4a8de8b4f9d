// Stands in for the Xamarin.Forms Android platform (Forms.Init, the activity's UI thread, the renderers' layout,
// modal navigation and alert dialogs) on the desktop: one UI thread, a phone-sized screen, text-size estimates.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    /// <summary>
    /// The UI thread: posted callbacks run in order on one thread. A callback that throws is reported and the loop
    /// goes on, as an unhandled exception would be on the phone's log.
    /// </summary>
    internal sealed class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback callback, object state)> _queue =
            new BlockingCollection<(SendOrPostCallback, object)>();

        public Thread Thread { get; }

        public UiThread()
        {
            Thread = new Thread(Run) { Name = "UI", IsBackground = true };
            Thread.Start();
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    Output.Line($"error: {e}");
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread)
            {
                d(state);
                return;
            }

            Exception error = null;
            using var done = new ManualResetEventSlim();
            Post(_ =>
            {
                try
                {
                    d(state);
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    done.Set();
                }
            }, null);
            done.Wait();
            if (error != null)
            {
                ExceptionDispatchInfo.Throw(error);
            }
        }

        /// <summary>
        /// Each copy is this same context, so a captured copy still posts to the one UI queue. The
        /// base class would return a new context that runs posted work on the thread pool.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;

        /// <summary>
        /// Runs the action on the UI thread and waits for it.
        /// </summary>
        public void Invoke(Action action) => Send(_ => action(), null);

        /// <summary>
        /// Waits until everything posted so far, and what it posts in turn, has run (up to a limit).
        /// </summary>
        public void Settle()
        {
            for (var i = 0; i < 20 && _queue.Count > 0; i++)
            {
                Invoke(() => { });
            }
            Invoke(() => { });
        }
    }

    /// <summary>
    /// Lines printed by the host; one writer, flushed per line.
    /// </summary>
    internal static class Output
    {
        private static readonly object _lock = new object();

        public static void Line(string text)
        {
            lock (_lock)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
            }
        }
    }

    internal sealed class HostDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(Screen.Width * ScalingFactor, Screen.Height * ScalingFactor);

        public override Size ScaledScreenSize => new Size(Screen.Width, Screen.Height);

        /// <summary>
        /// The density is fixed at 3, so the 360x640 screen gives a pixel size of 1080x1920,
        /// whereas on Android both the factor and the sizes come from the device's own display.
        /// </summary>
        public override double ScalingFactor => 3;
    }

    public sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// Returns an empty dictionary, unlike the Android provider, which fills it with the
        /// Device.Styles text styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    internal sealed class HostTicker : Ticker
    {
        private readonly UiThread _ui;
        private Timer _timer;

        public HostTicker(UiThread ui)
        {
            _ui = ui;
        }

        protected override void EnableTimer()
        {
            // A 16 ms thread-pool timer posts each tick to the UI queue, whereas Android ticks
            // from its frame animator, so ticks here wait behind whatever is already queued.
            _timer = new Timer(_ => _ui.Post(__ => SendSignals(), null), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    internal sealed class PlatformServices : IPlatformServices
    {
        private readonly UiThread _ui;

        public PlatformServices(UiThread ui)
        {
            _ui = ui;
        }

        public bool IsInvokeRequired => Thread.CurrentThread != _ui.Thread;

        /// <summary>
        /// This is always light, unlike Android, which reports the system's light or dark setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => _ui.Post(_ => action(), null);

        public Ticker CreateTicker() => new HostTicker(_ui);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        /// <summary>
        /// Android's named font sizes.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        /// <summary>
        /// Every name gives Color.Default, where Android looks the name up among its platform
        /// colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// This throws, where Android fetches the URI over HTTP, so anything loaded from a remote
        /// URI fails here.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            throw new NotSupportedException("No network streams on the host.");

        /// <summary>
        /// This throws, where Android returns the application's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() =>
            throw new NotSupportedException("No isolated storage on the host.");

        /// <summary>
        /// This prints the URI instead of starting an activity for it as Android does.
        /// </summary>
        public void OpenUriAction(Uri uri) => Output.Line($"launch: {uri}");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => _ui.Post(__ =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
            }, null), null, interval, interval);
        }

        public void QuitApplication()
        {
        }

        /// <summary>
        /// What a native control would measure: text at about 0.55 em per character, wrapped to the width it is
        /// given; fixed sizes for switches, entries and the like.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Nothing native is measured here. A 10-character label at size 14 asks for 10*14*0.55
            // = 77 wide and 14*1.3 = 18.2 high. Given only 50 of width, it wraps to ceil(77/50) =
            // 2 lines, 36.4 high. A button adds 32 and 24 of padding and is at least 88x48.
            switch (view)
            {
                case Label label:
                    return TextSize(label.Text, label.FontSize, widthConstraint, 0, 0);
                case Button button:
                    var size = TextSize(button.Text, button.FontSize, widthConstraint, 32, 24);
                    return new SizeRequest(new Size(Math.Max(size.Request.Width, 88), Math.Max(size.Request.Height, 48)));
                case Entry _:
                    return new SizeRequest(new Size(Bounded(widthConstraint, 200), 48));
                case Switch _:
                    return new SizeRequest(new Size(51, 31));
                case ActivityIndicator _:
                    return new SizeRequest(new Size(48, 48));
                case Image _:
                    return new SizeRequest(new Size(24, 24));
                case ListView _:
                case WebView _:
                    return new SizeRequest(new Size(Bounded(widthConstraint, Screen.Width), Bounded(heightConstraint, Screen.Height)));
                default:
                    return new SizeRequest(new Size(40, 40));
            }
        }

        private static double Bounded(double constraint, double otherwise) =>
            double.IsInfinity(constraint) ? otherwise : constraint;

        private static SizeRequest TextSize(string text, double fontSize, double widthConstraint, double padX, double padY)
        {
            if (fontSize <= 0)
            {
                fontSize = 14;
            }

            var oneLine = (text ?? "").Length * fontSize * 0.55 + padX;
            var lineHeight = fontSize * 1.3;
            if (oneLine <= widthConstraint || double.IsInfinity(widthConstraint) || widthConstraint <= padX)
            {
                return new SizeRequest(new Size(oneLine, lineHeight + padY));
            }

            var lines = Math.Ceiling((oneLine - padX) / (widthConstraint - padX));
            return new SizeRequest(new Size(widthConstraint, lines * lineHeight + padY));
        }
    }

    /// <summary>
    /// The phone screen: the main page and the modal stack above it, laid out at 360x640, with Appearing and
    /// Disappearing sent as the Android platform sends them. Runs on the UI thread.
    /// </summary>
    internal sealed class Screen : INavigation
    {
        public const double Width = 360;
        public const double Height = 640;

        private readonly Application _application;
        private readonly List<Page> _modalStack = new List<Page>();

        public AlertArguments PendingAlert { get; private set; }

        public Screen(Application application)
        {
            _application = application;
            _application.DescendantAdded += (sender, e) => EnablePlatform(e.Element);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnAlert);

            // The platform's hook for the modal stack, as the Android platform sets it.
            _application.NavigationProxy.Inner = this;
        }

        /// <summary>
        /// The page on top: the last modal, else the main page.
        /// </summary>
        public Page Top => _modalStack.Count > 0 ? _modalStack[_modalStack.Count - 1] : _application.MainPage;

        /// <summary>
        /// Shows the main page as the activity's window does: laid out, then appearing (with the flyout and the
        /// detail, which have their own renderers).
        /// </summary>
        public void ShowMainPage()
        {
            var mainPage = _application.MainPage;
            EnablePlatform(mainPage);
            if (mainPage is FlyoutPage flyoutPage)
            {
                IFlyoutPageController controller = flyoutPage;
                controller.FlyoutBounds = new Rectangle(0, 0, Width * 0.8, Height);
                controller.DetailBounds = new Rectangle(0, 0, Width, Height);
                flyoutPage.PropertyChanging += OnFlyoutPagePropertyChanging;
                flyoutPage.PropertyChanged += OnFlyoutPagePropertyChanged;
            }

            LayOut(mainPage);
            mainPage.SendAppearing();
            if (mainPage is FlyoutPage shown)
            {
                shown.Detail.SendAppearing();
                shown.Flyout.SendAppearing();
            }
            PageChanged();
        }

        private void OnFlyoutPagePropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            if (e.PropertyName == nameof(FlyoutPage.Detail))
            {
                ((FlyoutPage)sender).Detail?.SendDisappearing();
            }
        }

        private void OnFlyoutPagePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var flyoutPage = (FlyoutPage)sender;
            if (e.PropertyName == nameof(FlyoutPage.Detail))
            {
                EnablePlatform(flyoutPage.Detail);
                LayOut(flyoutPage);
                flyoutPage.Detail.SendAppearing();
                PageChanged();
            }
            else if (e.PropertyName == nameof(FlyoutPage.IsPresented))
            {
                Output.Line(flyoutPage.IsPresented ? "page: menu open" : "page: menu closed");
            }
        }

        public static void LayOut(Page page)
        {
            page.Layout(new Rectangle(0, 0, Width, Height));
            page.ForceLayout();
        }

        /// <summary>
        /// Marks the element and its logical descendants as rendered, so that they measure and lay out.
        /// </summary>
        public static void EnablePlatform(Element element)
        {
            if (element is VisualElement visualElement)
            {
                visualElement.IsPlatformEnabled = true;
            }

            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                EnablePlatform(child);
            }

            if (element is Page page && NavigationPage.GetTitleView(page) is View titleView)
            {
                EnablePlatform(titleView);
            }
        }

        public void PageChanged() => Output.Line($"page: {Describe(Top)}");

        /// <summary>
        /// The page a person sees: a flyout page shows its detail, a navigation page its current page.
        /// </summary>
        public static Page Innermost(Page page)
        {
            while (true)
            {
                switch (page)
                {
                    case FlyoutPage flyoutPage:
                        page = flyoutPage.Detail;
                        continue;
                    case NavigationPage navigationPage:
                        page = navigationPage.CurrentPage;
                        continue;
                }

                return page;
            }
        }

        public static string Describe(Page page)
        {
            page = Innermost(page);
            return string.IsNullOrEmpty(page.Title) ? page.GetType().Name : $"{page.GetType().Name} \"{page.Title}\"";
        }

        private void OnAlert(Page sender, AlertArguments arguments)
        {
            PendingAlert = arguments;
            Output.Line($"alert: {AlertText(arguments)}");
        }

        public static string AlertText(AlertArguments arguments)
        {
            var buttons = new[] { arguments.Accept, arguments.Cancel }.Where(b => !string.IsNullOrEmpty(b)).Select(b => $"[{b}]");
            var texts = new[] { arguments.Title, arguments.Message }.Where(t => !string.IsNullOrEmpty(t));
            return $"{string.Join(" - ", texts)} {string.Join(" ", buttons)}";
        }

        /// <summary>
        /// Answers the pending alert with the named button; false when no alert has that button.
        /// </summary>
        public bool Answer(string button)
        {
            var alert = PendingAlert;
            if (alert == null)
            {
                return false;
            }

            bool result;
            if (string.Equals(button, alert.Accept, StringComparison.OrdinalIgnoreCase))
            {
                result = true;
            }
            else if (string.Equals(button, alert.Cancel, StringComparison.OrdinalIgnoreCase))
            {
                result = false;
            }
            else
            {
                return false;
            }

            PendingAlert = null;
            alert.SetResult(result);
            return true;
        }

        // INavigation as the Android platform implements it: only the modal stack is the platform's.

        public IReadOnlyList<Page> ModalStack => _modalStack.ToList();

        public IReadOnlyList<Page> NavigationStack => new List<Page>();

        public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);

        /// <summary>
        /// The animated flag is ignored, and the push completes at once with Appearing sent
        /// synchronously, whereas the Android platform awaits its transition when animated is true.
        /// </summary>
        public Task PushModalAsync(Page modal, bool animated)
        {
            Top?.SendDisappearing();
            _modalStack.Add(modal);
            EnablePlatform(modal);
            LayOut(modal);
            modal.SendAppearing();
            PageChanged();
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated)
        {
            var modal = _modalStack[_modalStack.Count - 1];
            _modalStack.RemoveAt(_modalStack.Count - 1);
            modal.SendDisappearing();
            Top.SendAppearing();
            PageChanged();
            return Task.FromResult(modal);
        }

        public void InsertPageBefore(Page page, Page before) => throw new NotSupportedException();

        public Task<Page> PopAsync() => throw new NotSupportedException();

        public Task<Page> PopAsync(bool animated) => throw new NotSupportedException();

        public Task PopToRootAsync() => throw new NotSupportedException();

        public Task PopToRootAsync(bool animated) => throw new NotSupportedException();

        public Task PushAsync(Page page) => throw new NotSupportedException();

        public Task PushAsync(Page page, bool animated) => throw new NotSupportedException();

        public void RemovePage(Page page) => throw new NotSupportedException();
    }

    internal static class FormsPlatform
    {
        /// <summary>
        /// What Forms.Init does on the phone: platform services, device info and system resources.
        /// </summary>
        public static void Init(UiThread ui)
        {
            Device.PlatformServices = new PlatformServices(ui);
            Device.Info = new HostDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }
    }
}
