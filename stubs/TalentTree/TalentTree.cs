// Stand-in for the Talent Tree mod: three sectors of talents in three tiers, a point cost a
// tier, and each player's ranks.
using System.Collections.Generic;
using BepInEx;

namespace TalentTree
{
    [BepInPlugin("M2Valheim.TalentTree", "Talent Tree", "1.0.0")]
    public class TalentTreePlugin : BaseUnityPlugin
    {
    }
}

namespace Core
{
    public enum TalentTier { Tier1 = 1, Tier2 = 2, Tier3 = 3 }

    public class SectorDefinition
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public class TalentDefinition
    {
        public string Id { get; set; }
        public string SectorId { get; set; }
        public TalentTier Tier { get; set; }
    }

    public static class SectorRegistry
    {
        public static IReadOnlyList<SectorDefinition> All { get; } = new List<SectorDefinition>
        {
            new SectorDefinition { Id = "warrior", DisplayName = "Warrior" },
            new SectorDefinition { Id = "ranger", DisplayName = "Ranger" },
            new SectorDefinition { Id = "mystic", DisplayName = "Mystic" },
        };
    }

    public static class TalentRegistry
    {
        public static IReadOnlyList<TalentDefinition> All { get; } = Build();

        // "<sector>_<n>" for n 1..6, two talents a tier.
        private static List<TalentDefinition> Build()
        {
            var all = new List<TalentDefinition>();
            foreach (var sector in SectorRegistry.All)
                for (int n = 1; n <= 6; n++)
                    all.Add(new TalentDefinition { Id = sector.Id + "_" + n, SectorId = sector.Id, Tier = (TalentTier)((n + 1) / 2) });
            return all;
        }
    }

    public static class TalentPointBudgetService
    {
        public static int CostFor(TalentTier tier) => (int)tier;
    }

    public class TalentState
    {
        public Dictionary<string, int> Ranks { get; } = new Dictionary<string, int>();
    }

    public class TalentRuntime
    {
        public TalentState State { get; } = new TalentState();
    }

    public static class TalentRuntimeService
    {
        private static readonly Dictionary<Player, TalentRuntime> Runtimes = new Dictionary<Player, TalentRuntime>();

        public static TalentRuntime Get(Player player)
        {
            if (player == null) return null;
            if (!Runtimes.TryGetValue(player, out var r)) Runtimes[player] = r = new TalentRuntime();
            return r;
        }
    }
}
