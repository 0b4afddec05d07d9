/*
 * Starts a HostSession with default and with malformed INI text and checks what the script reports
 * at startup: the start line, the hint text, a load sound in a fixed window of game time, the log
 * header, and the default used when a value is bad.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LibertyHand.Tests
{
    public class StartupTests
    {
        [Fact]
        public void HostCreatesTheScriptWhichLogsShowsTheHintAndPlaysTheLoadCue()
        {
            using (HostSession session = new HostSession())
            {
                Assert.Contains("script: LibertyHand.LibertyHandScript started", session.Output);
                int cueAt = -1;
                // Ticks one frame at a time, up to 150 frames, and records GameTime at the first
                // cue; if no cue plays, -1 stays and the range check fails.
                for (int frame = 0; frame < 150 && cueAt < 0; frame++)
                    if (session.Run("tick").Contains("sound: BODY_ARMOUR_BUY")) cueAt = session.Host.GameTime;
                Assert.InRange(cueAt, 1400, 1700);
                Assert.Contains("text: Hold Left Alt to enter Interaction Mode.", session.Output);
                string log = session.Log;
                Assert.StartsWith("Liberty Hand 1.1 test build", log);
                Assert.Contains("Loaded for GTA IV", log);
                Assert.Contains("Startup notice visible; remaining=4000ms.", log);
            }
        }

        [Fact]
        public void BadIniValueIsReportedAndItsDefaultUsed()
        {
            using (HostSession session = new HostSession("[Grab]\nMaximumDistance=abc\n"))
            {
                Assert.Contains("Invalid Grab.MaximumDistance='abc'; using 45.", session.Log);
            }
        }
    }
}
