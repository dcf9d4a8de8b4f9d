/*
 * Runs the radio and host programs through JobRig and checks both the radio's printed lines and
 * the host's screen listing. Push to talk writes a tone file as microphone input and expects the
 * radio to measure it. A group call from the radio must show the talker and reach the speaker
 * file. Hanging up needs a confirmation first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace HeadExtension.Tests
{
    /// <summary>
    /// Jobs 4, 5, 6: talking, receiving a group call, ending a call after confirming.
    /// </summary>
    public class JobCallTests
    {
        [Fact]
        public void PushToTalkSendsTheMicrophone()
        {
            // Each test uses its own loopback address, so rigs running side by side do not meet.
            using var rig = new JobRig("127.0.0.16");
            // 3 s of a 440 Hz tone, 16-bit mono PCM at 8 kHz, at a quarter of full scale (about -15 dBFS).
            var mic = Path.Combine(rig.Folder, "mic.pcm");
            // 3 × 8000 = 24000 samples of 2 bytes, giving 48000 bytes; the RMS is 8000/√2 ≈ 5657,
            // and 20·log10(5657/32768) ≈ −15.3.
            File.WriteAllBytes(mic, Enumerable.Range(0, 3 * 8000)
                .SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000))))
                .ToArray());
            rig.Connected("--mic", mic);
            rig.WaitForScreenLine("( Push to Talk.. | Fire Ops )");

            rig.Send("press _pushToTalkButton");
            rig.Radio.WaitFor("^talk start client 1 ");
            // Group 1 is the packet count and group 2 is the level, parsed with the invariant
            // culture so the decimal point reads the same everywhere.
            var level = rig.Radio.WaitFor(@"^rtp received (\d+) packets .* level (-?[\d.]+) dBFS$");
            Assert.True(int.Parse(level.Groups[1].Value) >= 40, level.Value);
            // Silence measures -96 dBFS.
            Assert.True(double.Parse(level.Groups[2].Value, CultureInfo.InvariantCulture) > -30, level.Value);
            var talking = rig.WaitForScreenLine("( In Call | Talking to | Fire Ops )  (ic_call_end_white_36dp)");
            Assert.Contains("((( transmitting )))", talking);

            // The mark makes the following waits look only at lines printed after the release.
            var from = rig.Radio.Count;
            rig.Send("release _pushToTalkButton");
            rig.Radio.WaitFor("^talk end client 1$", from);
            rig.Radio.WaitFor(@"^rtp stopped", from);
            var after = rig.WaitForScreenLine("( In Call | Push to Talk.. | Fire Ops )  (ic_call_end_white_36dp)");
            Assert.DoesNotContain("((( transmitting )))", after);
        }

        [Fact]
        public void AGroupCallShowsTheTalkerAndPlaysItsAudio()
        {
            using var rig = new JobRig("127.0.0.17");
            var speaker = Path.Combine(rig.Folder, "speaker.pcm");
            rig.Connected("--speaker", speaker);
            rig.WaitForScreenLine("( Push to Talk.. | Fire Ops )");

            rig.Radio.Send("group Alice");
            rig.Radio.WaitFor("^rtp tone start to ");
            var screen = rig.WaitForScreenLine("( In Call | Alice | Fire Ops )  (ic_call_end_white_36dp)");
            Assert.Contains("((( transmitting )))", screen);

            // At least 0.25 s of played audio, and not silence.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            byte[] played;
            // The host may still be writing the file, so it is read with shared access; a missing
            // file counts as empty. 4000 bytes / 2 = 2000 samples, and 2000 / 8000 Hz = 0.25 s.
            while ((played = File.Exists(speaker) ? ReadShared(speaker) : new byte[0]).Length < 4000 && DateTime.UtcNow < deadline)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.True(played.Length >= 4000, $"the speaker got {played.Length} bytes");
            // The peak is taken over whole 16-bit samples; the check at 246 guarantees the array
            // is not empty, so Max has something to work on.
            var loudest = Enumerable.Range(0, played.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(played, i * 2)));
            Assert.True(loudest > 2000, $"the speaker played only silence (peak {loudest})");
        }

        private static byte[] ReadShared(string path)
        {
            // FileShare.ReadWrite lets the file open while the host still has it open for writing.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var copy = new MemoryStream();
            file.CopyTo(copy);
            return copy.ToArray();
        }

        [Fact]
        public void HangingUpEndsTheCallOnlyAfterConfirming()
        {
            using var rig = new JobRig("127.0.0.18").Connected();
            rig.Radio.Send("group Alice");
            rig.WaitForScreenLine("( In Call | Alice | Fire Ops )  (ic_call_end_white_36dp)");

            // Cancel must keep the call up, so a second touch brings the alert back, and the radio
            // has seen no membership line yet.
            var from = rig.Host.Count;
            rig.Touch("_hangupButton");
            rig.Host.WaitFor(@"^alert: .*End Call\?.* \[End\] \[Cancel\]$", from);
            rig.Send("answer Cancel");
            from = rig.Host.Count;
            rig.Touch("_hangupButton");
            rig.Host.WaitFor(@"^alert: .*End Call\?", from);
            Assert.DoesNotContain(rig.Radio.Lines(), l => l.StartsWith("membership"));

            rig.Send("answer End");
            rig.Radio.WaitFor("^membership bye call 1$");
            rig.Radio.WaitFor("^call 1 ended$");
            var screen = rig.WaitForScreenLine("( Push to Talk.. | Fire Ops )");
            // The lines are joined into one string, so the icon must be absent from every line,
            // not just from lines equal to it.
            Assert.DoesNotContain("(ic_call_end_white_36dp)", string.Join("\n", screen));
        }
    }
}
