/*
 * Drives a HostSession with scripted key, mouse and tick commands to test the settings menu end to
 * end. The tests open the menu, move the selection, change number and toggle rows, capture new key
 * bindings and then read the INI file that is written. Small helpers wrap the command strings for
 * presses, clicks and opening the menu, and read back rectangles of the rendered frame for pixel
 * checks. Each test builds its own session, sometimes seeded with INI text, and disposes of it at
 * the end. Assertions rely on log text, the sound lines returned by Run, and file contents after
 * enough ticks pass.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LibertyHand.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// The output line an accepted change produces; counting it tells whether an input changed
        /// a value or was only a selection or a refusal.
        /// </summary>
        private const string Select = "sound: FRONTEND_MENU_SELECT";

        // Each key is pressed and released, then two frames run (KeyDown is raised on the next frame).
        private static List<string> Press(HostSession session, params string[] keys)
        {
            // Gathers the lines that Run returns for every key, so callers can count Select sounds
            // across a whole sequence.
            List<string> output = new List<string>();
            foreach (string key in keys) output.AddRange(session.Run("key " + key + " down", "key " + key + " up", "tick 2"));
            return output;
        }

        /// <summary>
        /// Presses one key the given number of times in a row; with zero the array is empty and
        /// nothing runs.
        /// </summary>
        private static List<string> Repeat(HostSession session, string key, int times)
        {
            return Press(session, Enumerable.Repeat(key, times).ToArray());
        }

        // Activates the selected key row, waits until the capture is armed, then presses the key.
        private static void Capture(HostSession session, string key)
        {
            Press(session, "Return");
            // Without this wait the key would reach the menu before capture is armed and would act
            // as navigation instead.
            session.Run("tick 10");
            Press(session, key);
        }

        private static List<string> Click(HostSession session)
        {
            // The press and the release land on separate frames, and the output of the whole
            // sequence is returned so callers can count sounds.
            return session.Run("button Left down", "tick", "button Left up", "tick 2");
        }

        private static void Open(HostSession session)
        {
            // F9 is held for one tick, then 40 ticks pass before the caller inspects the frame or
            // sends more input.
            session.Run("key F9 down", "tick", "key F9 up", "tick 40");
        }

        /// <summary>
        /// Scans the rectangle column by column and returns true at the first pixel whose three
        /// channels all exceed 120, so any bright pixel counts as drawn text; a zero width or
        /// height gives false.
        /// </summary>
        private static bool HasText(Bitmap frame, int x, int y, int width, int height)
        {
            for (int px = x; px < x + width; px++)
                for (int py = y; py < y + height; py++)
                {
                    Color c = frame.GetPixel(px, py);
                    if (c.R > 120 && c.G > 120 && c.B > 120) return true;
                }
            return false;
        }

        /// <summary>
        /// Joins every ARGB value in the rectangle into one comma-separated string, so two frames
        /// can be compared for equality to tell whether a displayed value changed.
        /// </summary>
        private static string Pixels(Bitmap frame, int x, int y, int width, int height)
        {
            StringBuilder text = new StringBuilder();
            for (int px = x; px < x + width; px++)
                for (int py = y; py < y + height; py++) text.Append(frame.GetPixel(px, py).ToArgb()).Append(',');
            return text.ToString();
        }

        [Fact]
        public void PlayerOpensTheMenuChangesSettingsRebindsKeysReleasesPinsAndTheIniFollows()
        {
            using (HostSession session = new HostSession())
            {
                // A snapshot taken before any change, so the test can later prove the file was not
                // rewritten yet.
                string[] original = File.ReadAllLines(session.IniPath);
                int car = session.Spawn("spawn vehicle car 0 12 0");
                // Holding Left Alt and clicking the middle button pins the spawned car, which
                // gives the menu's release action something to release.
                session.Run("tick 10", "key LMenu down", "tick 4", "button Middle down", "tick 2", "button Middle up", "tick 2", "key LMenu up", "tick 2");
                Assert.True(session.Host.IsFrozen(car));

                Open(session);
                Bitmap frame = session.Host.Frame;
                Assert.Equal(Color.Black.ToArgb(), frame.GetPixel(500, 120).ToArgb()); // the panel's header
                // Category labels are 41 pixels apart starting at y 224, so tab 7 is checked at
                // 224 + 287 = 511.
                for (int tab = 0; tab < 8; tab++) Assert.True(HasText(frame, 140, 224 + 41 * tab, 140, 16), "category " + tab);
                // Row positions use a 38.5 pixel pitch truncated to int, so row 3 is at 233 + 115
                // = 348.
                for (int row = 0; row < 7; row++) Assert.True(HasText(frame, 345, 233 + (int)(38.5f * row), 200, 16), "HAND row " + row);
                // Character control is taken away while the menu is open, and the test checks that
                // it is given back after closing.
                Assert.False(session.Host.Player.CanControlCharacter);
                Assert.Contains("Settings menu opened.", session.Log);

                // Down to "Pull strength"; Right raises it from 1 by 0.25 and stops at MaximumPower 5.
                Press(session, "Down");
                // The value area of the selected row, captured before the change so that a redraw
                // can be detected.
                string shown = Pixels(session.Host.Frame, 1010, 270, 155, 20);
                // One Right press must give exactly one output line, the select sound.
                Assert.Single(Press(session, "Right"), Select);
                session.Run("tick 10");
                Assert.NotEqual(shown, Pixels(session.Host.Frame, 1010, 270, 155, 20));
                // From 1.25, fifteen more steps of 0.25 reach 5.0 (1 + 16 × 0.25), and each of
                // them plays the sound.
                Assert.Equal(15, Repeat(session, "Right", 15).Count(line => line == Select));
                session.Run("tick 10");
                shown = Pixels(session.Host.Frame, 1010, 270, 155, 20);
                // At the maximum, more Right presses make no sound and leave the drawn value as it
                // was.
                Assert.DoesNotContain(Select, Repeat(session, "Right", 4));
                session.Run("tick 10");
                Assert.Equal(shown, Pixels(session.Host.Frame, 1010, 270, 155, 20));

                // Mouse onto "Use force presets": first click selects, the second toggles it.
                session.Run("mouse 0 0.0535", "tick 2");
                Assert.DoesNotContain(Select, Click(session));
                // This is the same arm-then-activate rule that RulesTests checks on
                // HandMenuPointerInput directly.
                Assert.Contains(Select, Click(session));
                // Up to "Force preset": Return cycles Normal -> Heavy. Down to "Release all pins".
                Press(session, "Up", "Return");
                Repeat(session, "Down", 7);
                Press(session, "Return");
                Assert.Contains("Menu: All Liberty Hand pins released.", session.Log);
                // The release works through the menu alone: the car pinned at the start is no
                // longer frozen.
                Assert.False(session.Host.IsFrozen(car));

                // KEYBINDS: "Cycle tuning setting" (R) refuses E, takes Y; a new capture is cancelled by Escape.
                Repeat(session, "Tab", 5);
                Repeat(session, "Down", 7);
                Capture(session, "E");
                Assert.Contains("Menu: E is already used for Increase tuning. Choose another key.", session.Log);
                // No new Return is needed, because a refused key leaves the capture armed and Y is
                // then accepted.
                Press(session, "Y");
                Assert.Contains("Menu: Cycle tuning setting set to Y.", session.Log);
                Capture(session, "Escape");
                // Escape ends the capture without changing the binding.
                Assert.Contains("Menu: Key change cancelled.", session.Log);
                Press(session, "Up", "Return"); // "Pin / unpin button": MMB -> MOUSE 4

                // The file is still untouched after 60 ticks but rewritten after 20 more, so menu
                // changes are written with a delay rather than at once.
                session.Run("tick 60");
                Assert.Equal(original, File.ReadAllLines(session.IniPath));
                session.Run("tick 20");
                // The original first line is kept, each changed value sits under its own section,
                // and the pin button's new binding is written as XButton1.
                Assert.Equal(new[]
                {
                    original[0], "[General]", "Enabled=true", "", "[LiveTuning]", "PullPower=5", "PushPower=1.00", "",
                    "[ForceStyle]", "Current=Heavy", "Enabled=false", "", "[Controls]", "TuningModeKey=Y", "FreezeButton=XButton1"
                }, File.ReadAllLines(session.IniPath));

                Press(session, "F9");
                Assert.Contains("Settings menu closed.", session.Log);
                // F9 closes the menu again, and character control comes back.
                Assert.True(session.Host.Player.CanControlCharacter);
            }
        }

        [Fact]
        public void KeyCaptureRefusesReservedAndSameScopeKeysAllowsOtherScopesAndTheCancelKeyDoesNotClose()
        {
            using (HostSession session = new HostSession())
            {
                Open(session);
                Repeat(session, "Tab", 5);
                // "Open / close menu" is global: navigation and freecam movement keys are refused, F9 itself is taken.
                Capture(session, "Return");
                // The capture is still armed, so W is refused as freecam movement and F9, the
                // row's current key, is accepted.
                Press(session, "W", "F9");
                Repeat(session, "Down", 13); // "Freecam / ascend" may take R, a hand key
                Capture(session, "R");
                Press(session, "Down"); // "Freecam / descend" may not: same scope
                Capture(session, "R");
                string log = session.Log;
                Assert.Contains("Menu: Enter is already used for menu navigation. Choose another key.", log);
                Assert.Contains("Menu: W is already used for freecam movement. Choose another key.", log);
                Assert.Contains("Menu: Open / close menu set to F9.", log);
                Assert.Contains("Menu: Freecam / ascend set to R.", log);
                Assert.Contains("Menu: R is already used for Freecam / ascend. Choose another key.", log);

                // F9 cancels the capture of another key; while it stays held it does not close the menu.
                session.Run("key F9 down", "tick 2", "key F9 down", "tick 2");
                Assert.Contains("Menu: Key change cancelled.", session.Log);
                Assert.DoesNotContain("Settings menu closed.", session.Log);
                session.Run("key F9 up", "tick 2");
                // With no capture armed, Escape closes the menu.
                Press(session, "Escape");
                Assert.Contains("Settings menu closed.", session.Log);
            }
        }

        [Fact]
        public void NumberBoundsFollowTheLinkedLiveValues()
        {
            // MaximumPower starts at 1.5, half a unit above the pull value.
            using (HostSession session = new HostSession("[LiveTuning]\nPullPower=1.00\nMaximumPower=1.5\n"))
            {
                Open(session);
                Repeat(session, "Down", 7); // "Maximum live multiplier" may not go below Pull/Push (1)
                // With 0.25 steps only two Left presses move the value (1.25, then 1.0); the third
                // is refused at the Pull/Push floor of 1.
                Assert.Equal(2, Repeat(session, "Left", 3).Count(line => line == Select));
                Repeat(session, "Up", 6); // "Pull strength" may now not go above 1
                // The maximum is now 1, so Pull strength at 1 cannot rise and Right plays no
                // sound.
                Assert.DoesNotContain(Select, Press(session, "Right"));
                session.Run("tick 80");
                // Only the changed MaximumPower line is rewritten, as 1, while the untouched
                // PullPower keeps its original text.
                Assert.Equal(new[] { "[LiveTuning]", "PullPower=1.00", "MaximumPower=1" }, File.ReadAllLines(session.IniPath));
            }
        }

        [Fact]
        public void SavingKeepsUnrelatedLinesAndPlacesNewKeysInTheirSections()
        {
            // A comment line, a lowercase section name and inline comments test what the writer
            // keeps and what it replaces.
            string ini = "; my notes\n[liveTuning]\nPullPower=1.00 ; start\nPowerStep=0.25 ; quarter steps\n\n[Grab]\nMaximumDistance=30\n";
            using (HostSession session = new HostSession(ini))
            {
                Open(session);
                Press(session, "Down", "Right", "Down", "Right", "Down", "Down", "Return"); // Pull, Push, Use force presets
                Repeat(session, "Down", 5);
                Press(session, "Return"); // "Save changed settings" writes at once
                // Unlike the delayed write in the first test, this row writes at once, so the file
                // can be read with no extra ticks.
                Assert.Contains("Menu: Settings saved. Unrelated INI values were preserved.", session.Log);
                // The lowercase [liveTuning] header is matched, the rewritten PullPower line loses
                // its inline comment while PowerStep keeps its own, PushPower goes just before the
                // next section, and the missing [ForceStyle] section is appended at the end after
                // a blank line.
                Assert.Equal(new[]
                {
                    "; my notes", "[liveTuning]", "PullPower=1.25", "PowerStep=0.25 ; quarter steps", "", "PushPower=1.25",
                    "[Grab]", "MaximumDistance=30", "", "[ForceStyle]", "Enabled=false"
                }, File.ReadAllLines(session.IniPath));
            }
        }

        [Fact]
        public void ClickingARowTheKeyboardLeftSelectsItBeforeUsingIt()
        {
            using (HostSession session = new HostSession())
            {
                Open(session);
                session.Run("mouse 0 -0.165", "tick 2"); // onto "Liberty Hand"
                // The first click on a row the keyboard did not select only selects it, so no
                // sound plays.
                Assert.DoesNotContain(Select, Click(session));
                // The keyboard moves the selection two rows away while the pointer stays over
                // Liberty Hand.
                Press(session, "Down", "Down");
                session.Run("tick 10"); // the highlight glides for 125 ms; until then the click hits the selected row
                // After the glide, the click reaches the hovered row but only selects it again,
                // because the keyboard had moved away from it.
                Assert.DoesNotContain(Select, Click(session));
                Assert.Contains(Select, Click(session));
                session.Run("tick 80");
                // The second click turned Liberty Hand off, which reaches the file as
                // Enabled=false once the delayed save has run.
                Assert.Contains("Enabled=false", File.ReadAllLines(session.IniPath));
            }
        }
    }
}
