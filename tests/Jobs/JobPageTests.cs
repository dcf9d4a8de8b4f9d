/*
 * Drives the app through a JobRig connected at an address of the test's own, sends it text
 * commands and waits on the rendered screen lines or on lines the host records. Each test reads
 * rig.Host.Count before an action and passes it to Host.WaitFor or Host.Lines, so only host lines
 * logged after that action are matched. The settings test walks the gateway toggle, address
 * validation and log sharing. The menu test opens every page from the menu in turn. The help and
 * about test compares each page with the first paragraph of its HTML resource.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace HeadExtension.Tests
{
    /// <summary>
    /// Jobs 9, 10, 11: settings, menu navigation, help and about.
    /// </summary>
    public class JobPageTests
    {
        [Fact]
        public void SettingsRefuseAnInvalidAddressSaveAValidOneAndShareTheLogs()
        {
            using var rig = new JobRig("127.0.0.22").Connected();
            rig.Navigate("Settings");
            // While the gateway address is in use, the manual address field is hidden.
            var screen = rig.WaitForScreenLine("Use Gateway Address  [on]");
            Assert.DoesNotContain("Unified Vehicle IP Address", screen);

            rig.Send("toggle Use Gateway Address");
            screen = rig.WaitForScreenLine("Use Gateway Address  [off]");
            // With the gateway off the field appears, and the line right after its label holds the
            // address the rig was created with.
            Assert.Equal(new[] { "Unified Vehicle IP Address", "127.0.0.22" }, screen.SkipWhile(l => l != "Unified Vehicle IP Address").Take(2));

            rig.Send("tap Unified Vehicle IP Address");
            rig.WaitForScreenLine("[entry: 127.0.0.22]");
            rig.Send("type 300.1.1.1");
            rig.Send("tap Save");
            screen = rig.WaitForScreenLine("Invalid IP Address");
            // An invalid address keeps the dialog open with the typed text and shows the error,
            // and the stored address stays unchanged.
            Assert.Contains("[entry: 300.1.1.1]", screen);
            Assert.Contains("127.0.0.22", screen);

            // 127.0.0.23 is this test's own: no radio answers there.
            rig.Send("type 127.0.0.23");
            rig.Send("tap Save");
            // A successful save shows no message to wait for, so the dialog closing is detected by
            // the absence of any entry line.
            screen = rig.WaitForScreen(s => !s.Any(l => l.StartsWith("[entry:")), "the address dialog closed");
            Assert.Equal(new[] { "Unified Vehicle IP Address", "127.0.0.23" }, screen.SkipWhile(l => l != "Unified Vehicle IP Address").Take(2));
            Assert.DoesNotContain("Invalid IP Address", screen);

            rig.Send("toggle Use Gateway Address");
            screen = rig.WaitForScreenLine("Use Gateway Address  [on]");
            // Turning the gateway back on hides the saved manual address again.
            Assert.DoesNotContain("127.0.0.23", screen);

            var from = rig.Host.Count;
            rig.Send("tap Share Logs");
            // The share request reports a file path in the first capture group, and that file is
            // opened as a zip archive.
            var shared = rig.Host.WaitFor("^share: (.*)$", from).Groups[1].Value;
            using var zip = ZipFile.OpenRead(shared);
            // At least one archive entry must follow the numbered log file naming and be
            // non-empty.
            Assert.Contains(zip.Entries, e => Regex.IsMatch(e.Name, @"^log\d+\.txt$") && e.Length > 0);
        }

        [Fact]
        public void TheMenuOpensEachPage()
        {
            using var rig = new JobRig("127.0.0.24").Connected();
            foreach (var (entry, page, shows) in new[]
                     {
                         ("Settings", "SettingsPage", "[Share Logs]"),
                         ("Help", "HelpPage", "[Contents]"),
                         ("About", "AboutPage", "More information"),
                         ("Push To Talk", "PttPage", "( Push to Talk.. | Fire Ops )")
                     })
            {
                // Read on each pass, so each page's host lines are searched only from this menu
                // opening onward.
                var from = rig.Host.Count;
                rig.Send("menu");
                var menu = rig.WaitForScreenLine("- " + entry);
                // The first screen line is the title, which carries the menu marker while the menu
                // is shown.
                Assert.EndsWith("(menu open) ==", menu[0]);
                // The same four entries, in this order, appear whichever page is current.
                Assert.Equal(new[] { "- Push To Talk", "- Settings", "- Help", "- About" }, menu.Where(l => l.StartsWith("- ")));
                rig.Send("tap " + entry);
                // A space or the end of the line must follow the page name, so a page line with
                // more text still matches but a longer page name does not.
                rig.Host.WaitFor($"^page: {page}( |$)", from);
                rig.Host.WaitFor("^page: menu closed$", from);
                JobRig.SettleMenu();
                var screen = rig.WaitForScreenLine(shows);
                // Once the menu has closed, the title names the opened page and no longer carries
                // the menu marker.
                Assert.StartsWith($"== {page}", screen[0]);
                Assert.DoesNotContain("(menu open)", screen[0]);
            }
        }

        /// <summary>
        /// The first paragraph of one of RemoteApp.Forms' HTML resources, as text.
        /// </summary>
        private static string FirstParagraph(string resource)
        {
            // The file is read from the repository, so the expected text follows the resource file
            // itself.
            var html = File.ReadAllText(Path.Combine(JobRig.RepoRoot, "RemoteApp.Forms", "Resources", resource));
            // The lazy match with Singleline takes only the first paragraph, even when it spans
            // several lines.
            var paragraph = Regex.Match(html, "<p>(.*?)</p>", RegexOptions.Singleline).Groups[1].Value;
            // Tags are stripped, then entities decoded, then whitespace runs collapsed and the
            // ends trimmed; for example "<p>A &amp;\n <b>B</b></p>" gives "A & B", one line as the
            // screen renders it.
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(paragraph, "<[^>]*>", "")), @"\s+", " ").Trim();
        }

        [Fact]
        public void HelpAndAboutShowTheirPagesAndTheAboutLinkOpensTheBrowser()
        {
            using var rig = new JobRig("127.0.0.25").Connected();
            rig.Navigate("Help");
            // The Help page counts as shown once its front page's first paragraph appears as a
            // screen line.
            rig.WaitForScreenLine(FirstParagraph(Path.Combine("Help", "Frontpage.htm")));

            rig.Navigate("About");
            var screen = rig.WaitForScreenLine(FirstParagraph(Path.Combine("About", "about.htm")));
            Assert.Contains("More information", screen);

            var from = rig.Host.Count;
            rig.Send("tap More information");
            rig.Host.WaitFor("^launch: https://example.com/$", from);
            // The link must reach the host as a launch, and no host line since the tap may report
            // a web view opening.
            Assert.DoesNotContain(rig.Host.Lines(from), l => l.StartsWith("web: opens"));
        }
    }
}
