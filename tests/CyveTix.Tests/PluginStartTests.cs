/*
 * Checks two things: that the plugin, once the shared fixture has loaded it, leaves a settings
 * file with the expected defaults, and that ConfigHousekeeping.PruneLegacyEntries strips every
 * entry no bound setting claims. The housekeeping tests each write a throwaway .cfg to the temp
 * folder, bind only A.Kept, run the prune and then compare the file. Together they pin the prune
 * rules: an orphan takes its comment block and one blank line above it, an emptied section loses
 * its header, runs of blank lines collapse, more than 200 orphans leaves the file alone and logs a
 * warning, and pruned entries do not return on the next Save.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Xunit;

namespace CyveTix.Tests
{
    /// <summary>
    /// The "Plugin" collection shares one PluginFixture, and xUnit runs the tests of one collection
    /// one after another, so the file and the static settings here are the fixture's.
    /// </summary>
    [Collection("Plugin")]
    public class PluginStartTests
    {
        private readonly PluginFixture _fixture;
        public PluginStartTests(PluginFixture fixture) { _fixture = fixture; }

        [Fact]
        public void StartOwnsItsSettings()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey(CyveTixPlugin.GUID));
            string text = File.ReadAllText(_fixture.CfgPath);
            Assert.Contains("[Chat]", text);
            Assert.Contains("ChatFontSize = 16", text);
            Assert.Contains("ShowSlotXpBarAnchor = RightOfSlots", text);
            Assert.Contains("ShardSocketHotkey = E", text);
            Assert.Contains("ShowBackpackMesh = true", text);
            Assert.Contains("PotionCooldownDimOpacity = 0.55", text);
            // Every setting writes one "key = value" line, so adding or removing a bound setting
            // moves this count away from 67.
            Assert.Equal(67, text.Split('\n').Count(l => l.Contains(" = ")));
            // The edited value is read back; the renamed setting and the emptied section are gone.
            Assert.Equal(55f, CyveTixPlugin.CompassTop.Value);
            Assert.Contains("CompassTop = 55", text);
            Assert.DoesNotContain("CompassPinTop", text);
            Assert.DoesNotContain("An older name", text);
            Assert.DoesNotContain("Old Section", text);
        }
    }

    public class ConfigHousekeepingTests
    {
        private static (ConfigFile cfg, string path) FileWith(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), "cyvetix-hk-" + System.Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, text);
            // With SaveOnConfigSet off, the Bind below does not rewrite the file, and the prune
            // sees the text exactly as written.
            var cfg = new ConfigFile(path, false) { SaveOnConfigSet = false };
            // A.Kept is the only bound setting, so every other key in the written text counts as
            // an orphan.
            cfg.Bind("A", "Kept", 1, "kept");
            return (cfg, path);
        }

        private static readonly ManualLogSource Log = new ManualLogSource("test");

        [Fact]
        public void DropsCommentBlockAndOneBlankAboveButKeepsDetachedComment()
        {
            // "Old" goes together with "## doc", "# more" and the one blank line above them. "#
            // detached" stays because a blank line separates it from that block.
            var (cfg, path) = FileWith("[A]\n\n# detached\n\n## doc\n# more\nOld = 2\n\n## kept doc\nKept = 5\n");
            CyveTix.ConfigHousekeeping.PruneLegacyEntries(cfg, Log);
            Assert.Equal(new[] { "[A]", "", "# detached", "", "## kept doc", "Kept = 5" }, File.ReadAllLines(path));
        }

        [Fact]
        public void EmptiedSectionLosesHeaderAndBlanksCollapse()
        {
            // [B] and [C] hold only orphans, so both headers go, and the blank runs collapse until
            // the file ends at "Kept = 5".
            var (cfg, path) = FileWith("[A]\nKept = 5\n\n\n[B]\n\nGone = 1\n\n\n[C]\nAlso = 2\n\n");
            CyveTix.ConfigHousekeeping.PruneLegacyEntries(cfg, Log);
            Assert.Equal(new[] { "[A]", "Kept = 5" }, File.ReadAllLines(path));
        }

        [Fact]
        public void OverTwoHundredLeavesFileUntouchedAndWarns()
        {
            // 201 orphan lines, one more than the 200 the prune will remove.
            string text = "[A]\nKept = 5\n" + string.Concat(Enumerable.Range(0, 201).Select(i => "Old" + i + " = 1\n"));
            var (cfg, path) = FileWith(text);
            // Only log lines written after this count are searched for the warning.
            int before = UnityEngine.Debug.Lines.Count;
            CyveTix.ConfigHousekeeping.PruneLegacyEntries(cfg, Log);
            Assert.Equal(text, File.ReadAllText(path));
            Assert.Contains(UnityEngine.Debug.Lines.Skip(before), l => l.StartsWith("[Warning:test]") && l.Contains("201"));
            // After the aborted prune, the orphans are still held by the ConfigFile, so a Save
            // writes Old200 back.
            cfg.Save();
            Assert.Contains("Old200 = 1", File.ReadAllText(path));
        }

        [Fact]
        public void ClearedOrphansAreNotWrittenBackOnTheNextSave()
        {
            var (cfg, path) = FileWith("[A]\nKept = 5\nOld = 2\n");
            CyveTix.ConfigHousekeeping.PruneLegacyEntries(cfg, Log);
            // The prune also clears the orphans held in memory, so this Save cannot write "Old"
            // back.
            cfg.Save();
            Assert.DoesNotContain("Old", File.ReadAllText(path));
        }
    }
}
