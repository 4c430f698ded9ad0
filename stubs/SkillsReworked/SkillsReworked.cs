// Stand-in for the Skills Reworked mod: each player's level, XP toward the next level and
// prestige rank, kept in memory; XP past the requirement raises the level.
using System.Collections.Generic;
using BepInEx;

namespace SkillsReworked
{
    [BepInPlugin("M2Valheim.SkillsReworked", "Skills Reworked", "1.0.0")]
    public class SkillsReworkedPlugin : BaseUnityPlugin
    {
    }
}

namespace SkillsReworked.Systems.Progression
{
    public class PlayerProgress
    {
        public int Level;
        public float Xp;
        public int Prestige;
    }

    public static class LevelXpCalculator
    {
        /// <summary>XP needed to go from this level to the next.</summary>
        public static float XpForNextLevel(int level) => 100f * (level + 1);
    }
}

namespace SkillsReworked.Api
{
    using SkillsReworked.Systems.Progression;

    public static class SkillsReworkedApi
    {
        /// <summary>The progress of each player whose data the mod has loaded.</summary>
        public static readonly Dictionary<Player, PlayerProgress> Progress = new Dictionary<Player, PlayerProgress>();

        /// <summary>-1 for a player whose data is not loaded.</summary>
        public static int GetLevel(Player player) => player != null && Progress.TryGetValue(player, out var p) ? p.Level : -1;
        public static float GetXp(Player player) => player != null && Progress.TryGetValue(player, out var p) ? p.Xp : 0f;
        public static float GetXpForNextLevel(Player player) => player != null && Progress.TryGetValue(player, out var p) ? LevelXpCalculator.XpForNextLevel(p.Level) : 0f;
        public static int GetPrestigeLevel(Player player) => player != null && Progress.TryGetValue(player, out var p) ? p.Prestige : 0;

        public static void AddXp(Player player, float xp)
        {
            if (!Progress.TryGetValue(player, out var p)) Progress[player] = p = new PlayerProgress();
            p.Xp += xp;
            while (p.Xp >= LevelXpCalculator.XpForNextLevel(p.Level))
            {
                p.Xp -= LevelXpCalculator.XpForNextLevel(p.Level);
                p.Level++;
            }
        }
    }
}
