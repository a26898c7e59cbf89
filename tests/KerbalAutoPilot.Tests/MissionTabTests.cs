/*
 * Plays the Mission tab on the pad. It picks Mun, opens the breakdown, and checks that the go
 * button still sits below the estimate and still starts a mission that logs its orbit goal.
 */
using Xunit;

namespace KerbalAutoPilot.Tests
{
    // The Mission tab's setup form, played on the sample rocket on the pad.
    public class MissionTabTests
    {
        [Fact]
        public void OpeningTheBreakdownKeepsTheGoButtonWorking()
        {
            var h = WindowTests.Start();
            Assert.Null(h.Click("Mission"));
            Assert.Null(h.Click("Mun"));
            h.Run(3);
            Assert.Null(h.Click(">  Breakdown"));
            string s = h.Screen();
            Assert.Contains("v  Breakdown", s);
            Assert.Contains("Launch from Kerbin", s);
            Assert.Contains("Transfer Kerbin → Mun", s);
            // These are positions in the drawn screen text, so the button must be drawn after the
            // estimate; the whole screen is the failure message.
            Assert.True(s.IndexOf("[GO TO MUN]") > s.IndexOf("Rough estimate"), s);
            Assert.Null(h.Click("GO TO MUN"));
            h.Run(2);
            Assert.Contains("MISSION", h.Status());
            Assert.Contains("Mission: orbit Mun", h.Screen());
        }
    }
}
