using System.Linq;
using Xunit;

namespace HeadExtension.Tests
{
    /// <summary>
    /// Jobs 2, 3: the radio's talk groups listed with the current one marked, and a group selected by a tap.
    /// </summary>
    public class JobGroupTests
    {
        private static string[] Rows(string[] screen) => screen.Where(l => l.StartsWith("- ")).ToArray();

        [Fact]
        public void GroupsAreListedWithTheCurrentOneMarked()
        {
            using var rig = new JobRig("127.0.0.14").Connected();
            // The radio's individual entry (Dispatcher) is no talk group.
            rig.WaitForScreen(s => Rows(s).SequenceEqual(new[] { "- Current  Fire Ops", "- Police", "- Ambulance", "- Maintenance" }), "the four groups, Fire Ops current");

            // The radio changes group itself: the mark follows.
            rig.Radio.Send("select 3");
            rig.Radio.WaitFor("^group selected 3 \"Ambulance\" by radio$");
            var screen = rig.WaitForScreen(s => Rows(s).SequenceEqual(new[] { "- Fire Ops", "- Police", "- Current  Ambulance", "- Maintenance" }), "Ambulance current");
            Assert.Contains("( Push to Talk.. | Ambulance )", screen);
        }

        [Fact]
        public void TappingAGroupSelectsItOnTheRadio()
        {
            using var rig = new JobRig("127.0.0.15").Connected();
            rig.WaitForScreenLine("- Police");

            rig.Send("tap Police");
            rig.Radio.WaitFor("^group selected 1 \"Police\" by client ");
            var screen = rig.WaitForScreen(s => s.Contains("- Current  Police") && s.Contains("( Push to Talk.. | Police )"), "Police current");
            Assert.Contains("- Fire Ops", screen);
        }
    }
}
