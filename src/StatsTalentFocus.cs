/*
 * Ensure checks once whether the Talent Tree plugin is loaded and binds the members Describe
 * needs. Describe then fetches the player's runtime, its State and the rank map, and walks every
 * talent definition in the registry. Each taken talent adds rank times its tier's point cost to
 * its sector's tally, with sector ids matched without regard to case. The heaviest sector is named
 * through SectorName and labelled by its share of the total. Any missing binding or exception
 * yields null, the same as no talents taken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace CyveTix;

// One-word identity read out of Talent Tree: which sector the character's ranks are concentrated in.
// Reflection only — Talent Tree is an optional plugin and is looked up at runtime.
internal static class StatsTalentFocus
{
    private const string TalentTreeGuid = "M2Valheim.TalentTree";

    private static bool _checked;
    private static bool _available;
    private static MethodInfo _getRuntime;
    private static PropertyInfo _registryAll;       // TalentRegistry.All
    private static PropertyInfo _sectorAll;         // SectorRegistry.All
    private static MethodInfo _costFor;             // TalentPointBudgetService.CostFor(Tier)
    private static PropertyInfo _stateRanks;        // TalentState.Ranks
    private static PropertyInfo _sectorDisplay;     // SectorDefinition.DisplayName
    private static PropertyInfo _defSectorId;       // TalentDefinition.SectorId
    private static PropertyInfo _defTier;           // TalentDefinition.Tier
    private static PropertyInfo _defId;             // TalentDefinition.Id

    /// <summary>
    /// The sector the character leans on hardest. Weighted by rank and point cost, so a couple of
    /// expensive talents outweigh a belt of cheap ones. Returns the sector name followed by
    /// " spec" or " focus", or null when nothing has been taken yet — an empty tree has no identity.
    /// </summary>
    public static string Describe(Player player)
    {
        if (player == null || !Ensure())
        {
            return null;
        }

        try
        {
            object runtime = _getRuntime.Invoke(null, new object[] { player });
            if (runtime == null)
            {
                return null;
            }

            // State is resolved from the runtime's own type on every call rather than cached, so a
            // runtime without a State property gives null.
            object state = runtime.GetType().GetProperty("State")?.GetValue(runtime, null);
            if (state == null || _stateRanks == null)
            {
                return null;
            }

            // The ranks are read through the non-generic IDictionary, keyed by talent id; a
            // missing or empty map means nothing has been taken.
            if (!(_stateRanks.GetValue(state, null) is System.Collections.IDictionary ranks) || ranks.Count == 0)
            {
                return null;
            }

            Dictionary<string, int> bySector = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (object def in Enumerate(_registryAll.GetValue(null, null)))
            {
                if (def == null)
                {
                    continue;
                }

                string tid = _defId?.GetValue(def, null) as string;
                string sectorId = _defSectorId?.GetValue(def, null) as string;
                if (string.IsNullOrEmpty(tid) || string.IsNullOrEmpty(sectorId) || !ranks.Contains(tid))
                {
                    continue;
                }

                // Convert.ToInt32 accepts whatever numeric type the rank map boxes; ranks of zero
                // or below add nothing.
                int rank = Convert.ToInt32(ranks[tid]);
                if (rank <= 0)
                {
                    continue;
                }

                object tier = _defTier?.GetValue(def, null);
                // Rank 2 in a tier costing 3 weighs 6, and a talent with no tier counts its rank
                // alone. CostFor's result must unbox as int, or the catch returns null.
                int weight = rank * (tier != null ? (int)_costFor.Invoke(null, new[] { tier }) : 1);
                if (!bySector.ContainsKey(sectorId))
                {
                    bySector[sectorId] = 0;
                }
                bySector[sectorId] += weight;
            }

            if (bySector.Count == 0)
            {
                return null;
            }

            string leading = null;
            int leadingWeight = -1;
            foreach (KeyValuePair<string, int> kv in bySector)
            {
                // Strictly greater keeps the first sector met on a tie, in the dictionary's
                // enumeration order.
                if (kv.Value > leadingWeight)
                {
                    leadingWeight = kv.Value;
                    leading = kv.Key;
                }
            }

            // Guards against tallies that are all zero, as when every taken talent sits in a tier
            // costing nothing.
            if (leading == null || leadingWeight <= 0)
            {
                return null;
            }

            string name = SectorName(leading);

            // "Focus" when the build is genuinely split between sectors, "spec" when one sector
            // carries it. A single-sector character is always a spec.
            int total = 0;
            foreach (int w in bySector.Values)
            {
                total += w;
            }

            // With tallies 9, 6 and 5 the total is 20 and the bar is 9, so a 9 reads as spec. With
            // 8, 7 and 5 the leader falls short and reads as focus.
            bool specialist = bySector.Count == 1 || leadingWeight >= total * 0.45f;
            return specialist ? name + " spec" : name + " focus";
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the raw sector id when the sector registry isn't bound, no sector matches
    /// case-insensitively, or the match has no display name.
    /// </summary>
    private static string SectorName(string sectorId)
    {
        if (_sectorAll == null)
        {
            return sectorId;
        }

        foreach (object sector in Enumerate(_sectorAll.GetValue(null, null)))
        {
            if (sector == null)
            {
                continue;
            }

            string id = sector.GetType().GetProperty("Id")?.GetValue(sector, null) as string;
            if (!string.Equals(id, sectorId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string name = _sectorDisplay?.GetValue(sector, null) as string;
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
        }

        return sectorId;
    }

    private static IEnumerable Enumerate(object collection)
    {
        // Anything not enumerable, null included, becomes an empty sequence, so an empty registry
        // just yields no sectors.
        if (collection is IEnumerable enumerable)
        {
            return enumerable;
        }

        return Array.Empty<object>();
    }

    private static bool Ensure()
    {
        if (_checked)
        {
            return _available;
        }

        // Set first, so the plugin check and binding run only once; a false result sticks for the
        // session.
        _checked = true;
        if (!Chainloader.PluginInfos.ContainsKey(TalentTreeGuid))
        {
            return false;
        }

        Type runtimeService = ModTypes.Find("TalentTree", "Core.TalentRuntimeService");
        Type registry = ModTypes.Find("TalentTree", "Core.TalentRegistry");
        Type sectors = ModTypes.Find("TalentTree", "Core.SectorRegistry");
        Type budget = ModTypes.Find("TalentTree", "Core.TalentPointBudgetService");
        Type state = ModTypes.Find("TalentTree", "Core.TalentState");
        Type definition = ModTypes.Find("TalentTree", "Core.TalentDefinition");
        // The sector registry and SectorDefinition may be absent, since names then fall back to
        // ids; the other five types are required.
        if (runtimeService == null || registry == null || budget == null || state == null || definition == null)
        {
            return false;
        }

        _getRuntime = AccessTools.Method(runtimeService, "Get", new[] { typeof(Player) });
        _registryAll = AccessTools.Property(registry, "All");
        _sectorAll = sectors != null ? AccessTools.Property(sectors, "All") : null;
        _costFor = AccessTools.Method(budget, "CostFor");
        _stateRanks = AccessTools.Property(state, "Ranks");
        _defId = AccessTools.Property(definition, "Id");
        _defSectorId = AccessTools.Property(definition, "SectorId");
        _defTier = AccessTools.Property(definition, "Tier");
        Type sectorDef = ModTypes.Find("TalentTree", "Core.SectorDefinition");
        _sectorDisplay = sectorDef != null ? AccessTools.Property(sectorDef, "DisplayName") : null;

        // Id, SectorId and Tier are left optional. A missing Tier weighs every talent by rank
        // alone, while a missing Id or SectorId skips every definition, so Describe returns null.
        _available = _getRuntime != null && _registryAll != null && _costFor != null && _stateRanks != null;
        return _available;
    }
}
