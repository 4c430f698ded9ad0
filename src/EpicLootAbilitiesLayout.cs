/*
 * Moves the EpicLoot ability icons on a HUD root into a row beside a reference element and can put
 * them back. Apply records each active ability's base anchoredPosition and picks as anchor the
 * rightmost active guardian power, or else the food element. It then shifts each ability so that
 * its power child starts one step past the previous element and is centred vertically on the
 * anchor plus an offset. Restore writes the recorded positions back and clears all shared state,
 * so the next Apply records fresh bases.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyveTix
{
    internal static class EpicLootAbilitiesLayout
    {
        private const string AbilitiesPath = "Abilities/fx/vitals";

        /// <summary>
        /// Keyed by instance ID, these hold positions taken before any shift by this class.
        /// </summary>
        private static readonly Dictionary<int, Vector2> BasePositions = new Dictionary<int, Vector2>();
        private static readonly Dictionary<int, RectTransform> Tracked = new Dictionary<int, RectTransform>();
        private static readonly List<RectTransform> Abilities = new List<RectTransform>();

        public static void Apply(RectTransform root)
        {
            if (root == null) return;
            var vitals = root.Find(AbilitiesPath);
            if (vitals == null) return;

            // The list is rebuilt on every Apply, so it only ever holds this pass's abilities.
            Abilities.Clear();

            // The EpicLoot ability row holds ability0..ability2, each with a power child.
            for (var i = 0; i < 3; i++)
            {
                var ability = vitals.Find("ability" + i) as RectTransform;
                // Inactive abilities are skipped and take no slot in the row.
                if (ability == null || !ability.gameObject.activeInHierarchy) continue;
                Remember(ability);
                Abilities.Add(ability);
            }

            if (Abilities.Count == 0) return;

            var reference = FindGuardianPowerReference(root) ?? FindFoodReference(root);
            if (reference == null) return;

            var step = CyveTixPlugin.EpicLootAbilitiesOffsetX.Value;
            var extraY = CyveTixPlugin.EpicLootAbilitiesOffsetY.Value;
            // For example, with the reference at EdgeX(false) = 100 and a step of 10, the first
            // power's EdgeX(true) is moved to 110. If that power then ends at 150, the next one
            // starts at 160.
            var nextMin = HudLayout.EdgeX(reference, false) + step;
            var centerY = (HudLayout.EdgeY(reference, true) + HudLayout.EdgeY(reference, false)) * 0.5f + extraY;

            foreach (var ability in Abilities)
            {
                var power = ability.Find("power") as RectTransform;
                if (power == null) continue;

                var powerMin = HudLayout.EdgeX(power, true);
                var powerCenterY = (HudLayout.EdgeY(power, true) + HudLayout.EdgeY(power, false)) * 0.5f;
                var dx = nextMin - powerMin;
                var dy = centerY - powerCenterY;
                // The whole ability is moved by the power's offset, so its children keep their
                // positions relative to it.
                ability.position += new Vector3(dx, dy, 0f);

                // The power's edge is read after the move, so the next ability follows its new
                // position.
                nextMin = HudLayout.EdgeX(power, false) + step;
            }
        }

        private static RectTransform FindGuardianPowerReference(RectTransform root)
        {
            var guardian = root.Find("GuardianPower/fx/vitals");
            if (guardian == null) return null;

            RectTransform best = null;
            float rightmost = float.NegativeInfinity;
            for (var i = 0; i < guardian.childCount; i++)
            {
                var child = guardian.GetChild(i);
                if (!child.gameObject.activeInHierarchy) continue;
                // Guardian-power entries are named "gp" plus at most one more character.
                if (child.name != "gp" && (!child.name.StartsWith("gp") || child.name.Length > 3)) continue;
                // The power child is used when there is one, and otherwise the entry itself.
                var power = child.Find("power") as RectTransform ?? child as RectTransform;
                if (power == null) continue;

                var currentRight = HudLayout.EdgeX(power, false);
                // The strict comparison keeps the first entry found when two share the same right
                // edge.
                if (currentRight <= rightmost) continue;
                rightmost = currentRight;
                best = power;
            }
            return best;
        }

        // Without an active guardian power, the food bar is the anchor.
        private static RectTransform FindFoodReference(RectTransform root)
        {
            var food = root.Find("Food/fx/vitals/food");
            if (food == null) food = root.Find("Food/fx/vitals");
            return food as RectTransform;
        }

        private static void Remember(RectTransform rt)
        {
            var id = rt.GetInstanceID();
            RectTransform current;
            // An already tracked transform keeps its first base, so a repeated Apply does not
            // record an already shifted position as the base.
            if (Tracked.TryGetValue(id, out current) && current == rt) return;
            Tracked[id] = rt;
            BasePositions[id] = rt.anchoredPosition;
        }

        public static void Restore(RectTransform root)
        {
            foreach (var item in Tracked)
            {
                var rt = item.Value;
                Vector2 pos;
                // Transforms destroyed since they were recorded are skipped.
                if (rt != null && BasePositions.TryGetValue(item.Key, out pos))
                    rt.anchoredPosition = pos;
            }

            Tracked.Clear();
            BasePositions.Clear();
            Abilities.Clear();
        }
    }
}
