/*
 * These tests check how the plugin's config file is created, migrated and cleaned up. Each test
 * writes a file, starts or restarts the plugin, and then checks the saved lines, the live config
 * values and the log. Restart stops the host, clears the log and optionally replaces the file
 * before starting, so log checks only see the new run. The small Plugin class in the second
 * namespace gives the plugin a ready flag to find when the combat-feel id is loaded.
 */
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace VelraVia.Tests
{
    public class SettingsTests : GameTest
    {
        /// <summary>
        /// The old plugin's config file, which a start reads only when the plugin's own file is
        /// missing.
        /// </summary>
        private string OldFile => Path.Combine(ConfigDir, "draneza.thirdpersonshooter.cfg");

        /// <summary>
        /// Read from disk on every use, so each check sees what the plugin last wrote.
        /// </summary>
        private string[] Saved => File.ReadAllLines(ConfigFile);

        /// <summary>Unloads the plugin and loads it again, on a file written first when one is given.</summary>
        private void Restart(string file, params string[] otherPlugins)
        {
            // Stopping the host before writing the file and clearing the log means the new start
            // reads this file and the log holds only its lines.
            Example.Host.Stop();
            Log.Clear();
            if (file != null) File.WriteAllText(ConfigFile, file);
            Start(otherPlugins);
        }

        [Fact]
        public void FreshFileCopiesTheOldPluginsValuesOutsideSections08To11()
        {
            Start();
            // A normal start, with the plugin's own file present, does not import from the old
            // plugin.
            Assert.DoesNotContain(Log, l => l.Contains("DranezaThirdPersonShooter"));

            Example.Host.Stop();
            // Deleting the plugin's own file is what makes the next start treat it as fresh and
            // look for the old file.
            File.Delete(ConfigFile);
            // Only the two [Camera] values are copied. The first-person entries are not, so Camera
            // bob and Blend time keep 0 and 0.25, and the log counts 2.
            File.WriteAllLines(OldFile, new[]
            {
                "[Camera]", "# Default value: Dynamic", "Camera mode = Shoulder", "Side offset = 0.8",
                "[First Person]", "Camera bob = 1.5", "Blend time = abc",
            });
            Log.Clear();
            Start();
            Assert.Contains("Camera mode = Shoulder", Saved);
            Assert.Contains("Side offset = 0.8", Saved);
            Assert.Contains("Camera bob = 0", Saved);
            Assert.Contains("Blend time = 0.25", Saved);
            // A freshly written file carries settings version 3.
            Assert.Contains("Settings version = 3", Saved);
            Assert.Contains(Log, l => l.Contains("Copied 2 settings from DranezaThirdPersonShooter"));
        }

        [Fact]
        public void OlderFileMovesOnlyValuesStillAtTheDefaultsOfItsVersion()
        {
            // At version 1, Camera bob 0.5, Head smoothing 0.12 and Movement bob 0.8 equal that
            // version's defaults, so they move to 0, 0.2 and 1. Side offset 0.7 is the user's own
            // value and stays, which makes 3 values moved.
            Restart("[01 - General]\nSettings version = 1\n[03 - Shoulder]\nSide offset = 0.7\n" +
                    "[08 - First Person]\nCamera bob = 0.5\nHead smoothing = 0.12\n[09 - Viewmodel]\nMovement bob = 0.8\n");
            Assert.Equal((0f, 0.2f, 1f, 0.7f), (Plugin.FpCameraBob.Value, Plugin.FpHeadSmoothing.Value,
                Plugin.VmBob.Value, Plugin.SideOffset.Value));
            Assert.Contains("Settings version = 3", Saved);
            Assert.Contains(Log, l => l.Contains("Settings moved to version 3: 3 values"));

            // Version 2 had head smoothing 0.12 as a user's own value: only the revision 3 step runs.
            Restart("[01 - General]\nSettings version = 2\n[08 - First Person]\nCamera bob = 0.15\nHead smoothing = 0.12\n");
            // Camera bob 0.15 still equals version 2's default and moves to 0, while head
            // smoothing 0.12 stays, so 1 value moves.
            Assert.Equal((0f, 0.12f), (Plugin.FpCameraBob.Value, Plugin.FpHeadSmoothing.Value));
            Assert.Contains(Log, l => l.Contains("Settings moved to version 3: 1 values"));

            // At the current version nothing moves, not even a bob of 0.5, and no migration line
            // is logged.
            Restart("[01 - General]\nSettings version = 3\n[08 - First Person]\nCamera bob = 0.5\n");
            Assert.Equal(0.5f, Plugin.FpCameraBob.Value);
            Assert.DoesNotContain(Log, l => l.Contains("Settings moved"));
        }

        [Fact]
        public void OldOrphanedEntriesAreDroppedAndOtherModsSectionsKept()
        {
            // Viewmodel size, Hip pose and Hit sound are no longer bound by the plugin. [06 -
            // Impact] and [Other Mod] hold entries that are kept unless the combat-feel plugin is
            // loaded.
            const string file = "[06 - Impact]\nImpact shake = 0.5\n[09 - Viewmodel]\nViewmodel size = 1.2\n" +
                                "[10 - Viewmodel Poses]\nHip pose = 1, 2, 3\n[12 - Hit Effects]\nHit sound = true\n" +
                                "[Other Mod]\nSome key = 5\n";
            Restart(file);
            string text = File.ReadAllText(ConfigFile);
            Assert.DoesNotContain("Viewmodel size", text);
            Assert.DoesNotContain("[10 - Viewmodel Poses]", text);
            Assert.DoesNotContain("[12 - Hit Effects]", text);
            // Kept sections are saved with a blank line after the header. Carriage returns are
            // removed so the check holds with either line ending.
            Assert.Contains("[06 - Impact]\n\nImpact shake = 0.5", text.Replace("\r", ""));
            Assert.Contains("[Other Mod]\n\nSome key = 5", text.Replace("\r", ""));
            Assert.Contains(Log, l => l.Contains("Removed 3 settings"));

            // With the combat-feel plugin loaded and ready, the impact settings have moved there.
            Restart(file, Plugin.CombatFeelGuid);
            // With combat-feel ready, Impact shake is dropped as well, making 4 removed, while the
            // other mod's entry stays.
            Assert.DoesNotContain("[06 - Impact]", Saved);
            Assert.Contains("Some key = 5", Saved);
            Assert.Contains(Log, l => l.Contains("Removed 4 settings"));
        }

        [Fact]
        public void OldPluginLoadedBesideGivesAWarning()
        {
            Start();
            Assert.DoesNotContain(Log, l => l.StartsWith("[Warning"));

            // Loading with the old plugin's id beside this one logs a line starting with [Warning.
            Restart(null, Plugin.OldTpsGuid);
            Assert.Contains(Log, l => l.StartsWith("[Warning") && l.Contains("DranezaThirdPersonShooter is still installed"));
        }

        [Fact]
        public void HandWrittenValuesAreClampedAndShortcutsAndColorsSurviveAReload()
        {
            Restart("[03 - Shoulder]\nSide offset = 9\n[02 - Keys]\nCycle camera mode key = F5 + LeftControl + LeftAlt\n" +
                    "[11 - Crosshair]\nKill marker color = 336699CC\n");
            // Side offset 9 is clamped to 1.5, and the clamped value is what gets saved. The
            // shortcut parses with its two modifiers, and 336699CC reads as 0x33/255 = 0.2, 0.4,
            // 0.6 and 0.8 for red, green, blue and alpha.
            var key = new KeyboardShortcut(KeyCode.F5, KeyCode.LeftControl, KeyCode.LeftAlt);
            var kill = new Color(0.2f, 0.4f, 0.6f, 0.8f);
            // In the same RGBA hex form, 1, 0.6, 0 and 0.2 times 255 give FF, 99, 00 and 33, the
            // saved FF990033.
            var outline = new Color(1f, 0.6f, 0f, 0.2f);
            Assert.Equal(1.5f, Plugin.SideOffset.Value);
            Assert.Contains("Side offset = 1.5", Saved);
            Assert.Equal((key, kill), (Plugin.CycleKey.Value, Plugin.XhKillColor.Value));
            Plugin.XhOutlineColor.Value = outline;
            Assert.Contains("Outline color = FF990033", Saved);

            // Restarting with null keeps the file as saved, so all three values must come back
            // from disk unchanged.
            Restart(null);
            Assert.Equal((key, kill, outline), (Plugin.CycleKey.Value, Plugin.XhKillColor.Value, Plugin.XhOutlineColor.Value));
            Assert.Contains("Cycle camera mode key = F5 + LeftControl + LeftAlt", Saved);
        }
    }
}

namespace DranezaCombatFeel
{
    /// <summary>The combat-feel plugin's ready flag, which DropOldEntries looks up by name.</summary>
    internal static class Plugin
    {
        /// <summary>
        /// Set to true so that the combat-feel plugin counts as ready whenever its id is passed to
        /// Start.
        /// </summary>
        public static bool Ready = true;
    }
}
