/*
 * The radio places a private call; the host must open CallNotificationView showing the caller's
 * name. Accepting sends "membership answer" to the radio and opens IndividualCallPage. Rejecting
 * sends "membership reject", returns to PttPage, and must never send an answer.
 */
using System.Linq;
using Xunit;

namespace HeadExtension.Tests
{
    /// <summary>
    /// Job 7: an individual call from the radio, accepted or rejected on the incoming call page.
    /// </summary>
    public class JobIndividualCallTests
    {
        [Fact]
        public void AnIndividualCallIsAccepted()
        {
            using var rig = new JobRig("127.0.0.19").Connected();
            rig.Radio.Send("private Bob");
            rig.Host.WaitFor("^page: CallNotificationView$");
            // s[0] is the page heading, so the caller's name has to be shown on the notification
            // page itself.
            rig.WaitForScreen(s => s[0] == "== CallNotificationView ==" && s.Contains("Bob"), "the incoming call from Bob");

            rig.Touch("_acceptButton");
            rig.Radio.WaitFor("^membership answer call 1$");
            rig.Host.WaitFor("^page: IndividualCallPage$");
            var screen = rig.WaitForScreenLine("( Individual | Push to Talk.. | Bob )");
            Assert.Equal("== IndividualCallPage ==", screen[0]);
        }

        [Fact]
        public void AnIndividualCallIsRejected()
        {
            using var rig = new JobRig("127.0.0.20").Connected();
            rig.Radio.Send("private Carol");
            rig.Host.WaitFor("^page: CallNotificationView$");
            rig.WaitForScreen(s => s[0] == "== CallNotificationView ==" && s.Contains("Carol"), "the incoming call from Carol");

            // On this page _hangupButton rejects the call, with no confirmation step.
            rig.Touch("_hangupButton");
            rig.Radio.WaitFor("^membership reject call 1$");
            rig.Host.WaitFor("^page: PttPage$");
            var screen = rig.WaitForScreenLine("( Push to Talk.. | Fire Ops )");
            Assert.Equal("== PttPage ==", screen[0]);
            Assert.DoesNotContain(rig.Radio.Lines(), l => l.StartsWith("membership answer"));
        }
    }
}
