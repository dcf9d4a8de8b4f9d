// Stands in for the phone's touch screen and display: `screen` prints the visible page as text, and typed
// commands tap, press, type, toggle, answer and go back on what is visible, as a finger would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using RemoteApp.Forms.Views;
using RemoteApp.Forms.Views.TouchTracking;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    internal sealed class Commands
    {
        private const string Help =
            "commands: screen | tap TEXT | press NAME | release NAME | type TEXT | toggle LABEL | answer BUTTON | menu | back | quit";

        private readonly Screen _screen;
        private readonly UiThread _ui;

        public Commands(Screen screen, UiThread ui)
        {
            _screen = screen;
            _ui = ui;
        }

        /// <summary>
        /// Runs one typed line on the UI thread; false when the line ends the host.
        /// </summary>
        public bool Execute(string line)
        {
            if (line.Length == 0)
            {
                return true;
            }

            var space = line.IndexOf(' ');
            var verb = space < 0 ? line : line.Substring(0, space);
            var argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            if (verb == "quit")
            {
                return false;
            }

            _ui.Invoke(() =>
            {
                switch (verb)
                {
                    // One write, so that lines printed by other threads (toasts) stay outside the listing.
                    case "screen": Output.Line(string.Join(Environment.NewLine, Render())); break;
                    case "tap": Tap(argument); break;
                    case "press": Touch(argument, TouchActionType.Pressed); break;
                    case "release": Touch(argument, TouchActionType.Released); break;
                    case "type": Type(argument); break;
                    case "toggle": Toggle(argument); break;
                    case "answer": Answer(argument); break;
                    case "menu": Menu(); break;
                    case "back": Back(); break;
                    default: Output.Line(Help); break;
                }
            });
            _ui.Settle();
            return true;
        }

        // What is visible

        /// <summary>
        /// The open menu, else the top page: a flyout page shows its detail, a navigation page its current page with
        /// the title view in its bar.
        /// </summary>
        private IEnumerable<Element> VisibleRoots()
        {
            var page = _screen.Top;
            if (page is FlyoutPage menuHolder && menuHolder.IsPresented)
            {
                yield return menuHolder.Flyout;
                yield break;
            }

            page = Screen.Innermost(page);
            if (NavigationPage.GetTitleView(page) is View titleView)
            {
                yield return titleView;
            }

            yield return page;
        }

        private static bool IsShown(Element element) => !(element is VisualElement visualElement) || visualElement.IsVisible;

        private static IEnumerable<Element> Children(Element element)
        {
            if (element is ListView listView)
            {
                return Cells(listView).Select(cell => cell is ViewCell viewCell ? viewCell.View : (Element)cell);
            }

            return ((IElementController)element).LogicalChildren;
        }

        private static IEnumerable<Cell> Cells(ListView listView)
        {
            var cells = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
            for (var i = 0; i < cells.Count; i++)
            {
                yield return cells[i];
            }
        }

        /// <summary>
        /// Every shown element under the visible roots, in screen order.
        /// </summary>
        private IEnumerable<Element> VisibleElements() => VisibleRoots().SelectMany(Descendants);

        private static IEnumerable<Element> Descendants(Element element)
        {
            if (element == null || !IsShown(element))
            {
                yield break;
            }

            yield return element;
            foreach (var child in Children(element).ToList())
            {
                foreach (var descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }

        // screen

        private IEnumerable<string> Render()
        {
            var lines = new List<string> { $"== {Screen.Describe(_screen.Top)}{(VisibleRoots().First() is MenuPage ? " (menu open)" : "")} ==" };
            foreach (var root in VisibleRoots())
            {
                lines.AddRange(Lines(root));
            }

            if (_screen.PendingAlert != null)
            {
                lines.Add($"alert: {Screen.AlertText(_screen.PendingAlert)}");
            }
            return lines;
        }

        private static IEnumerable<string> Lines(Element element)
        {
            if (element == null || !IsShown(element))
            {
                return Enumerable.Empty<string>();
            }

            switch (element)
            {
                case PushToTalkButton ptt:
                    return new[] { "( " + string.Join(" | ", new[] { ptt.LineTop, ptt.LineOne, ptt.LineTwo }.Where(t => !string.IsNullOrEmpty(t))) + " )" };
                case CircleImageButton circle:
                    return new[] { $"({(circle.Source as FileImageSource)?.File ?? "button"})" };
                case TransmittingBar bar:
                    return bar.AnimationOn ? new[] { "((( transmitting )))" } : Enumerable.Empty<string>();
                case Label label:
                    var text = label.FormattedText?.ToString() ?? label.Text;
                    return string.IsNullOrWhiteSpace(text) ? Enumerable.Empty<string>() : new[] { text };
                case Button button:
                    return new[] { $"[{button.Text}]" };
                case Entry entry:
                    return new[] { $"[entry: {entry.Text}{(string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : "")}]" };
                case Switch toggle:
                    return new[] { toggle.IsToggled ? "[on]" : "[off]" };
                case ActivityIndicator indicator:
                    return indicator.IsRunning ? new[] { "(busy)" } : Enumerable.Empty<string>();
                case WebView webView:
                    return WebLines(webView);
                case ListView listView:
                    return Cells(listView).Select(RowText).Where(row => row.Length > 0).Select(row => "- " + row).ToList();
                case StackLayout stack when stack.Orientation == StackOrientation.Horizontal:
                    return OneLine(stack.Children);
                case Grid grid:
                    return grid.Children
                        .Where(IsShown)
                        .GroupBy(Grid.GetRow)
                        .OrderBy(row => row.Key)
                        .SelectMany(row => OneLine(row.OrderBy(Grid.GetColumn)))
                        .ToList();
                default:
                    return Children(element).SelectMany(Lines).ToList();
            }
        }

        private static IEnumerable<string> OneLine(IEnumerable<Element> elements)
        {
            var text = string.Join("  ", elements.Select(e => string.Join(" / ", Lines(e))).Where(t => t.Length > 0));
            return text.Length == 0 ? Enumerable.Empty<string>() : new[] { text };
        }

        private static string RowText(Cell cell)
        {
            switch (cell)
            {
                case TextCell textCell:
                    return string.Join(" / ", new[] { textCell.Text, textCell.Detail }.Where(t => !string.IsNullOrEmpty(t)));
                case ViewCell viewCell:
                    return string.Join(" / ", Lines(viewCell.View));
                default:
                    return "";
            }
        }

        private static IEnumerable<string> WebLines(WebView webView)
        {
            switch (webView.Source)
            {
                case HtmlWebViewSource html:
                    var body = Regex.Replace(html.Html ?? "", @"<(script|style|head)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    body = Regex.Replace(body, @"<(br|/p|/h\d|/li|/tr|/div|/title)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
                    body = Regex.Replace(body, "<[^>]*>", "");
                    return WebUtility.HtmlDecode(body)
                        .Split('\n')
                        .Select(l => Regex.Replace(l, @"\s+", " ").Trim())
                        .Where(l => l.Length > 0)
                        .ToList();
                case UrlWebViewSource url:
                    return new[] { $"(web page {url.Url})" };
                default:
                    return Enumerable.Empty<string>();
            }
        }

        // Commands

        private static bool Matches(string shown, string wanted) =>
            shown != null && string.Equals(shown.Trim(), wanted, StringComparison.OrdinalIgnoreCase);

        private void Tap(string text)
        {
            var elements = VisibleElements().ToList();

            // Of equal texts the one drawn last, which lies on top, takes the tap.
            var button = elements.OfType<Button>().LastOrDefault(b => Matches(b.Text, text));
            // A finger on a Xamarin.Forms button raises Pressed, then Released, then Clicked.
            // SendClicked below raises only Clicked and runs the Command, so Pressed and Released
            // handlers never run here.
            if (button != null)
            {
                if (!button.IsEnabled)
                {
                    Output.Line($"tap: \"{text}\" is disabled");
                    return;
                }
                ((IButtonController)button).SendClicked();
                return;
            }

            var shown = elements.LastOrDefault(e => e is Label label && Matches(label.FormattedText?.ToString() ?? label.Text, text)
                                                  || e is TextCell cell && (Matches(cell.Text, text) || Matches(cell.Detail, text)));
            if (shown != null)
            {
                TapElement(shown, text);
                return;
            }

            foreach (var webView in elements.OfType<WebView>())
            {
                if (webView.Source is HtmlWebViewSource html)
                {
                    // Only the first link in the first HTML WebView whose text matches is
                    // followed; later WebViews are not searched once one matches.
                    var link = Regex.Matches(html.Html ?? "", "<a\\b[^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                        .FirstOrDefault(m => Matches(WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]*>", "")), text));
                    if (link != null)
                    {
                        var url = WebUtility.HtmlDecode(link.Groups[1].Value);
                        var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, html, url);
                        ((IWebViewController)webView).SendNavigating(args);
                        // SendNavigating raises only the WebView's Navigating event. Source stays
                        // unchanged and Navigated never follows, so an uncancelled link is only
                        // reported, not loaded.
                        if (!args.Cancel)
                        {
                            Output.Line($"web: opens {url}");
                        }
                        return;
                    }
                }
            }

            Output.Line($"tap: \"{text}\" is not visible");
        }

        /// <summary>
        /// A tap on a shown text goes to the nearest tap gesture on it or an ancestor, else to the list row it is in.
        /// </summary>
        private static void TapElement(Element element, string text)
        {
            for (var e = element; e != null; e = e.Parent)
            {
                if (e is View view)
                {
                    var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                    if (tap != null)
                    {
                        // A real tap fires a recognizer only after NumberOfTapsRequired taps.
                        // SendTapped fires the first recognizer found on a single tap, whatever
                        // that count is.
                        tap.SendTapped(view);
                        return;
                    }
                }

                if (e is Cell cell && cell.Parent is ListView listView)
                {
                    var index = Cells(listView).ToList().IndexOf(cell);
                    listView.NotifyRowTapped(index, cell);
                    return;
                }
            }

            Output.Line($"tap: \"{text}\" does nothing");
        }

        private void Touch(string name, TouchActionType type)
        {
            var element = VisibleRoots().Select(root => root.FindByName<Element>(name)).FirstOrDefault(e => e != null);
            if (!(element is VisualElement view) || !VisibleElements().Contains(element))
            {
                Output.Line($"{(type == TouchActionType.Pressed ? "press" : "release")}: {name} is not visible");
                return;
            }

            var effect = view.Effects.OfType<TouchEffect>().FirstOrDefault();
            if (effect == null)
            {
                Output.Line($"{name} has no touch effect");
                return;
            }

            // One finger, at the centre of the control, as the platform effect reports it.
            effect.OnTouchAction(view, new TouchActionEventArgs(0, type, new Point(view.Width / 2, view.Height / 2), type == TouchActionType.Pressed));
        }

        private void Type(string text)
        {
            var entry = VisibleElements().OfType<Entry>().FirstOrDefault();
            if (entry == null)
            {
                Output.Line("type: no entry is visible");
                return;
            }
            // Setting Text replaces the whole text at once and raises TextChanged only once.
            // Unlike keyboard input on a phone, it never raises Focused, Unfocused or Completed,
            // so handlers tied to the Return key do not run.
            entry.Text = text;
        }

        private void Toggle(string label)
        {
            var shown = VisibleElements().OfType<Label>().FirstOrDefault(l => Matches(l.Text, label));
            var toggle = (shown?.Parent as Layout<View>)?.Children.OfType<Switch>().FirstOrDefault(IsShown);
            if (toggle == null)
            {
                Output.Line($"toggle: no switch beside \"{label}\" is visible");
                return;
            }
            toggle.IsToggled = !toggle.IsToggled;
        }

        private void Answer(string button)
        {
            if (!_screen.Answer(button))
            {
                Output.Line(_screen.PendingAlert == null ? "answer: no alert is showing" : $"answer: the alert has no button \"{button}\"");
            }
        }

        /// <summary>
        /// The navigation bar's menu button: opens or closes the flyout.
        /// </summary>
        private void Menu()
        {
            if (_screen.Top is FlyoutPage flyoutPage)
            {
                flyoutPage.IsPresented = !flyoutPage.IsPresented;
            }
            else
            {
                Output.Line("menu: not visible");
            }
        }

        /// <summary>
        /// The phone's back button: closes the open menu, else lets the page handle it, else pops the top modal.
        /// </summary>
        private void Back()
        {
            var top = _screen.Top;
            if (top is FlyoutPage flyoutPage && flyoutPage.IsPresented)
            {
                flyoutPage.IsPresented = false;
            }
            else if (top.SendBackButtonPressed())
            {
            }
            else if (top != Application.Current.MainPage)
            {
                _ = Application.Current.MainPage.Navigation.PopModalAsync();
            }
            else
            {
                Output.Line("back: would leave the app (type quit)");
            }
        }
    }
}
