/*
 * Taps EMERGENCY, confirms, and checks that the radio reports the emergency and the host opens
 * EmergencyCallPage. When the radio sends "emergency off", the host must return to PttPage without
 * printing any error line.
 */
using System.Linq;
using Xunit;

namespace HeadExtension.Tests
{
    /// <summary>
    /// Job 8: emergency activated from the push-to-talk page after confirming, its page closed when the radio ends it.
    /// </summary>
    public class JobEmergencyTests
    {
        [Fact]
        public void EmergencyIsActivatedAndItsPageClosesWhenTheRadioEndsIt()
        {
            using var rig = new JobRig("127.0.0.21").Connected();
            rig.WaitForScreenLine("[EMERGENCY]");

            rig.Send("tap EMERGENCY");
            rig.WaitForScreenLine("Activate Emergency?");
            rig.Send("tap ACTIVATE EMERGENCY");
            rig.Radio.WaitFor("^emergency activated by client ");
            rig.Radio.WaitFor("^emergency on$");
            rig.Host.WaitFor("^page: EmergencyCallPage$");
            var screen = rig.WaitForScreenLine("Emergency");
            Assert.Equal("== EmergencyCallPage ==", screen[0]);
            Assert.DoesNotContain("Activate Emergency?", screen);

            // The mark keeps the earlier PttPage line from satisfying the wait that follows.
            var from = rig.Host.Count;
            rig.Radio.Send("emergency off");
            rig.Host.WaitFor("^page: PttPage$", from);
            screen = rig.WaitForScreenLine("( Push to Talk.. | Fire Ops )");
            Assert.Equal("== PttPage ==", screen[0]);
            Assert.DoesNotContain(rig.Host.Lines(), l => l.StartsWith("error:"));
        }
    }
}
