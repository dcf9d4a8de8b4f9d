/*
 * Tests that the host shows Not Connected until the radio runs and then shows its channel. It
 * re-registers with a second radio after the address is changed in Settings and shows that radio's
 * groups. Its log file keeps a single header line across two runs.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace HeadExtension.Tests
{
    /// <summary>
    /// Jobs 1, 12, 13: connecting to the radio, reconnecting after the address changes, the log file.
    /// </summary>
    public class JobConnectionTests
    {
        [Fact]
        public void ConnectingShowsTheRadiosChannel()
        {
            // The host starts before any radio, so the first screen shows no connection.
            using var rig = new JobRig("127.0.0.10");
            rig.StartHost();
            rig.Host.WaitFor("^page: PttPage");
            Assert.Contains("( Not Connected )", rig.Screen());

            rig.StartRadio();
            rig.Radio.WaitFor("^registered client 1 ");
            rig.Radio.WaitFor("^observe /comms/v0/selectors/1$");
            rig.WaitForScreenLine("( Push to Talk.. | Fire Ops )");
        }

        [Fact]
        public void AChangedRadioAddressReconnects()
        {
            using var rig = new JobRig("127.0.0.11").Connected();
            var groups = Path.Combine(rig.Folder, "groups.txt");
            // Each line is "name | SIP address"; the first group, Harbour, is expected to show as
            // current.
            File.WriteAllText(groups, "Harbour | sip:group-5001@radio.local\nRiver | sip:group-5002@radio.local\n");
            // Another radio: the app keeps each radio's groups under its name.
            var second = rig.StartRadio("127.0.0.12", groups, "--name", "Radio 2");

            rig.Navigate("Settings");
            rig.Send("toggle Use Gateway Address");
            rig.Send("tap Unified Vehicle IP Address");
            rig.Send("type 127.0.0.12");
            rig.Send("tap Save");
            second.WaitFor("^registered client 1 ");
            second.WaitFor("^observe /comms/v0/selectors/1$");

            rig.Navigate("Push To Talk");
            var screen = rig.WaitForScreenLine("( Push to Talk.. | Harbour )");
            Assert.Equal(new[] { "- Current  Harbour", "- River" }, screen.Where(l => l.StartsWith("- ")));
        }

        [Fact]
        public void TheLogFileStartsWithOneHeaderLine()
        {
            using var rig = new JobRig("127.0.0.13").Connected();
            var logs = Path.Combine(rig.DataFolder, "files", "logs");
            var log = Directory.GetFiles(logs, "log*.txt").Single();
            const string header = @"^Host, Version: \d+(\.\d+)+, OS: Android$";
            Assert.Matches(header, File.ReadLines(log).First());

            // A second start appends to the same file without a second header.
            var from = rig.Host.Count;
            // The host must exit by itself with code 0 and be disposed before the log is counted.
            rig.Send("quit");
            rig.Host.WaitFor("^quit$", from);
            Assert.Equal(0, rig.Host.WaitForExit());
            rig.Host.Dispose();
            var linesBefore = ReadShared(log).Length;
            rig.StartHost();
            // Client 2 on the radio shows the second run has registered, so it has had time to
            // write to the log.
            rig.Radio.WaitFor("^registered client 2 ");

            var lines = ReadShared(log);
            Assert.True(lines.Length > linesBefore, "the second run wrote no log lines");
            // Exactly one header line in the whole file means the second run appended without
            // writing another one.
            Assert.Single(lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, header));
            Assert.Matches(header, lines[0]);
            Assert.Equal(log, Directory.GetFiles(logs, "log*.txt").Single());
        }

        private static string[] ReadShared(string path)
        {
            // Splitting on \n and trimming \r handles both line endings; empty lines are dropped,
            // so a trailing newline adds no line.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
        }
    }
}
