using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CyveTix
{
    // Reflection bridge into Talent Tree (M2Valheim.TalentTree). Talent Tree is NOT a
    // hard dependency: every resolve below is wrapped so an absent/changed/renamed API
    // silently yields "no talent data".
    internal static class StatsTalentFocus
    {
        private const string TalentTreeGuid = "M2Valheim.TalentTree";

        private static bool _checked;
        private static bool _available;
        private static MethodInfo _getRuntime;
        private static PropertyInfo _registryAll;
        private static PropertyInfo _sectorAll;
        private static MethodInfo _costFor;
        private static PropertyInfo _stateRanks;
        private static PropertyInfo _sectorDisplay;
        private static PropertyInfo _defSectorId;
        private static PropertyInfo _defTier;
        private static PropertyInfo _defId;

        // Where the player has invested most of their points, as "<Sector> spec" when
        // one sector holds 45%+ of all spent points, else "<Top> focus".
        // Null while nothing is spent or Talent Tree is unusable.
        public static string Describe(Player player)
        {
            // Ensure runs its reflection lookup once per session, so Talent Tree loading later
            // than the first call is never picked up.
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
                // State is resolved on the runtime's actual type each call, because that type is
                // not cached by Ensure.
                object state = runtime.GetType().GetProperty("State")?.GetValue(runtime, null);
                if (state == null || _stateRanks == null)
                {
                    return null;
                }
                IDictionary ranks = _stateRanks.GetValue(state, null) as IDictionary;
                if (ranks == null || ranks.Count == 0)
                {
                    return null;
                }

                // Sector ids are matched ignoring case, so ids differing only in case share one
                // total.
                Dictionary<string, int> spentBySector = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (object definition in Enumerate(_registryAll.GetValue(null, null)))
                {
                    if (definition == null)
                    {
                        continue;
                    }
                    string id = _defId?.GetValue(definition, null) as string;
                    string sectorId = _defSectorId?.GetValue(definition, null) as string;
                    // Talents with no id or sector, or with no rank entry for this player, add
                    // nothing to any sector.
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(sectorId) || !ranks.Contains(id))
                    {
                        continue;
                    }
                    int rank = Convert.ToInt32(ranks[id]);
                    if (rank <= 0)
                    {
                        continue;
                    }
                    object tier = _defTier?.GetValue(definition, null);
                    // The points spent on a talent are its rank times its tier cost. A talent
                    // without a tier counts 1 per rank. For example, rank 3 at tier cost 2 adds 6
                    // points.
                    int cost = tier != null ? (int)_costFor.Invoke(null, new object[] { tier }) : 1;
                    if (!spentBySector.ContainsKey(sectorId))
                    {
                        spentBySector[sectorId] = 0;
                    }
                    spentBySector[sectorId] += rank * cost;
                }
                if (spentBySector.Count == 0)
                {
                    return null;
                }

                string topSector = null;
                int topSpent = -1;
                // When two sectors tie, the one enumerated first wins, because only a strictly
                // greater value replaces the leader.
                foreach (KeyValuePair<string, int> entry in spentBySector)
                {
                    if (entry.Value > topSpent)
                    {
                        topSpent = entry.Value;
                        topSector = entry.Key;
                    }
                }
                // This guards against every funded sector summing to zero or less.
                if (topSector == null || topSpent <= 0)
                {
                    return null;
                }
                string topName = SectorName(topSector);
                int total = 0;
                foreach (int spent in spentBySector.Values)
                {
                    total += spent;
                }
                // One funded sector is full concentration and counts as "spec".
                // With several funded sectors the top one needs a genuine lead.
                if (spentBySector.Count == 1 || topSpent >= total * 0.45f)
                {
                    return topName + " spec";
                }
                return topName + " focus";
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Falls back to the raw id when the sector registry or a display name is missing, so a
        /// label is always returned.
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
                // Id is looked up on each sector's runtime type, because only DisplayName is
                // cached from SectorDefinition.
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

        /// <summary>
        /// Non-enumerable or null values become an empty sequence, so callers can loop without null
        /// checks.
        /// </summary>
        private static IEnumerable Enumerate(object collection)
        {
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
            _checked = true;
            // The plugin GUID is checked before the type search, so an absent Talent Tree costs no
            // type lookups.
            if (!Chainloader.PluginInfos.ContainsKey(TalentTreeGuid))
            {
                return false;
            }
            Type runtimeService = ModTypes.Find("TalentTree", "Core.TalentRuntimeService");
            Type registry = ModTypes.Find("TalentTree", "Core.TalentRegistry");
            Type sectorRegistry = ModTypes.Find("TalentTree", "Core.SectorRegistry");
            Type budget = ModTypes.Find("TalentTree", "Core.TalentPointBudgetService");
            Type talentState = ModTypes.Find("TalentTree", "Core.TalentState");
            Type definition = ModTypes.Find("TalentTree", "Core.TalentDefinition");
            // SectorRegistry is left out of this check because SectorName can fall back to raw
            // ids.
            if (runtimeService == null || registry == null || budget == null || talentState == null || definition == null)
            {
                return false;
            }
            _getRuntime = AccessTools.Method(runtimeService, "Get", new[] { typeof(Player) });
            _registryAll = AccessTools.Property(registry, "All");
            _sectorAll = sectorRegistry != null ? AccessTools.Property(sectorRegistry, "All") : null;
            _costFor = AccessTools.Method(budget, "CostFor");
            _stateRanks = AccessTools.Property(talentState, "Ranks");
            _defId = AccessTools.Property(definition, "Id");
            _defSectorId = AccessTools.Property(definition, "SectorId");
            _defTier = AccessTools.Property(definition, "Tier");
            Type sectorDefinition = ModTypes.Find("TalentTree", "Core.SectorDefinition");
            _sectorDisplay = sectorDefinition != null ? AccessTools.Property(sectorDefinition, "DisplayName") : null;
            // The definition properties are left out of this check because Describe null-checks
            // each one where it is used.
            _available = _getRuntime != null && _registryAll != null && _costFor != null && _stateRanks != null;
            return _available;
        }
    }
}
