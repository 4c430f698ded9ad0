using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyveTix.Tests
{
    // Starts the plug-in once, as BepInEx does, before any test touches game code: patches that
    // come after the JIT compiled a caller would miss inlined bodies.
    public sealed class PluginFixture
    {
        public string ConfigDir { get; } = Path.Combine(Path.GetTempPath(), "cyvetix-tests-" + Guid.NewGuid().ToString("N"));
        public string CfgPath => Path.Combine(ConfigDir, CyveTixPlugin.GUID + ".cfg");

        // A file left by an older version: one value edited by the user, one renamed setting.
        public const string OlderFile = "[HUD]\n\n## Top of the compass strip, before the UI scale.\nCompassTop = 55\n\n## An older name.\n# Setting type: Boolean\nCompassPinTop = true\n\n[Old Section]\n\n## Gone.\nRemoved = 3\n";

        public PluginFixture()
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(CfgPath, OlderFile);
            Paths.ConfigPath = ConfigDir;
            StandInWorld.Lay();
            string dir = AppContext.BaseDirectory;
            Chainloader.Start(new[] { "TalmeVik-UI", "Chatter", "SkillsReworked", "EpicLoot", "BetterArchery", "AdventureBackpacks", "TalentTree", "PassivePowers", "CyveTix" }.Select(p => Path.Combine(dir, p + ".dll")));
            Frame.Step();
        }
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
}
