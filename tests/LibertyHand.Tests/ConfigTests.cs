/*
 * Checks how LibertyHandConfig.Load turns INI text into settings and what it reports through its
 * callback. It covers a missing file, unparsable values, out-of-range numbers, key aliases, the
 * free-camera descent key clash, and legacy breakage keys against the Hinges section. Each case
 * writes the text to a temporary file, loads it, and compares fields and report lines.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LibertyHand.Tests
{
    public class ConfigTests
    {
        private static LibertyHandConfig Load(string ini, List<string> report)
        {
            // GetTempFileName creates the file; finally deletes it even when Load throws, after
            // Load has already returned the settings it read.
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, ini);
                return LibertyHandConfig.Load(path, report.Add);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void MissingFileGivesTheDefaultsAndSaysSo()
        {
            List<string> report = new List<string>();
            LibertyHandConfig config = LibertyHandConfig.Load(Path.Combine(Path.GetTempPath(), "no-such-liberty-hand.ini"), report.Add);
            Assert.Equal(new[] { "INI not found; built-in safe defaults are active." }, report);
            Assert.Equal(Keys.LMenu, config.InteractionKey);
            Assert.Equal(45f, config.MaximumDistance);
        }

        [Fact]
        public void BadValuesWarnAndKeepTheirDefaultsWhileOutOfRangeValuesAreClamped()
        {
            List<string> report = new List<string>();
            // Exactly three warnings: the unknown key, the unknown button and 'maybe'; MaxLinks 50
            // clamps to 8 and MinimumDistance 0.1 to 0.5 without adding a report line, and text
            // after ';' is ignored.
            LibertyHandConfig config = Load("[Controls]\nInteractionKey=NoSuchKey\nGrabButton=Thumb\n[Tether]\nEnabled=maybe\nMaxLinks=50\n[Grab]\nMinimumDistance=0.1 ; too close\n", report);
            Assert.Equal(Keys.LMenu, config.InteractionKey);
            Assert.Equal(MouseButtons.Left, config.GrabButton);
            Assert.True(config.TetherEnabled);
            Assert.Contains("Invalid Tether.Enabled='maybe'; using True.", report);
            Assert.Equal(3, report.Count);
            Assert.Equal(8, config.TetherMaxLinks);
            Assert.Equal(0.5f, config.MinimumDistance);
        }

        [Fact]
        public void KeyAliasesAndTheDescentKeyClashAreResolved()
        {
            List<string> report = new List<string>();
            // LeftAlt is read as LMenu; a DownKey of LeftCtrl collides with SlowKey, so descent
            // falls back to Q.
            LibertyHandConfig config = Load("[Controls]\nInteractionKey=LeftAlt\n[FreeCamera]\nDownKey=LeftCtrl\n", report);
            Assert.Equal(Keys.LMenu, config.InteractionKey);
            Assert.Equal(Keys.Q, config.FreeCameraDownKey);
            Assert.Contains("FreeCamera.DownKey matches SlowKey; using Q for descent.", report);

            // The same report list is reused, so Contains finds the new line among the earlier
            // ones; with SlowKey=Q the descent fallback moves on to Z.
            config = Load("[FreeCamera]\nSlowKey=Q\n", report);
            Assert.Equal(Keys.Z, config.FreeCameraDownKey);
            Assert.Contains("FreeCamera.DownKey matches SlowKey; using Z for descent.", report);
        }

        [Fact]
        public void LegacyBreakageKeysApplyUnlessHingesKeysAreGiven()
        {
            List<string> report = new List<string>();
            // Under the old section DetachDoors=false turns off both door and general breakage,
            // and MaximumTargetSpeed=3 reads back as 15, not 3.
            LibertyHandConfig legacy = Load("[KineticBreakage]\nDetachDoors=false\nDoorPulls=4\nMaximumTargetSpeed=3\n", report);
            Assert.False(legacy.KineticDoorsEnabled);
            Assert.False(legacy.KineticBreakageEnabled);
            Assert.Equal(4, legacy.KineticDoorPulls);
            Assert.Equal(15f, legacy.KineticMaximumTargetSpeed);

            // Hinges keys win over the experimental section's DoorPulls=4 and keep
            // MaximumTargetSpeed at 3; the shared report stays empty across both loads.
            LibertyHandConfig hinges = Load("[Experimental.KineticBreakage]\nDoorPulls=4\n[Hinges]\nEnabled=true\nPulls=2\nMaximumTargetSpeed=3\n", report);
            Assert.True(hinges.KineticDoorsEnabled);
            Assert.Equal(2, hinges.KineticDoorPulls);
            Assert.Equal(3f, hinges.KineticMaximumTargetSpeed);
            Assert.Empty(report);
        }
    }
}
