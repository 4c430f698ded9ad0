using System.Collections.Generic;
using UnityEngine;

namespace CyveTix;

internal static class EpicLootAbilitiesLayout
{
    private const string AbilitiesPath = "Abilities/fx/vitals";

    private static readonly Dictionary<int, Vector2> BasePositions = new();
    private static readonly Dictionary<int, RectTransform> Tracked = new();
    private static readonly List<RectTransform> Abilities = new();

    public static void Apply(RectTransform? root)
    {
        if (root == null) return;

        var vitals = root.Find(AbilitiesPath);
        if (vitals == null) return;

        Abilities.Clear();
        for (int i = 0; i < 3; i++)
        {
            if (vitals.Find($"ability{i}") is not RectTransform abilityRt) continue;
            // Inactive abilities take no slot in the row.
            if (!abilityRt.gameObject.activeInHierarchy) continue;

            Remember(abilityRt);
            Abilities.Add(abilityRt);
        }

        if (Abilities.Count == 0) return;

        var reference = FindGuardianPowerReference(root) ?? FindFoodReference(root);
        if (reference == null) return;

        var offsetX = CyveTixPlugin.EpicLootAbilitiesOffsetX.Value;
        var offsetY = CyveTixPlugin.EpicLootAbilitiesOffsetY.Value;
        var nextLeft = HudLayout.EdgeX(reference, rightEdge: false) + offsetX;
        var centerY = (HudLayout.EdgeY(reference, topEdge: true) + HudLayout.EdgeY(reference, topEdge: false)) * 0.5f + offsetY;

        foreach (var abilityRt in Abilities)
        {
            if (abilityRt.Find("power") is not RectTransform power) continue;

            var currentCenterY = (HudLayout.EdgeY(power, topEdge: true) + HudLayout.EdgeY(power, topEdge: false)) * 0.5f;
            var deltaX = nextLeft - HudLayout.EdgeX(power, rightEdge: true);
            var deltaY = centerY - currentCenterY;
            // The whole ability moves, measured by its power child, so the frame and power stay
            // together.
            abilityRt.position += new Vector3(deltaX, deltaY, 0f);

            // Icons chain leftward: each power's right edge lands at the previous left edge plus
            // offsetX. With a reference left edge of 100 and offsetX -5, the first right edge sits
            // at 95.
            nextLeft = HudLayout.EdgeX(power, rightEdge: false) + offsetX;
        }
    }

    private static RectTransform? FindGuardianPowerReference(RectTransform root)
    {
        var guardianPowerVitals = root.Find("GuardianPower/fx/vitals");
        if (guardianPowerVitals == null) return null;

        RectTransform? found = null;
        var bestRight = float.NegativeInfinity;
        for (int i = 0; i < guardianPowerVitals.childCount; i++)
        {
            var child = guardianPowerVitals.GetChild(i);
            if (!child.gameObject.activeInHierarchy) continue;
            // Accepts "gp" and names of up to three characters starting with "gp".
            if (child.name != "gp" && (!child.name.StartsWith("gp") || child.name.Length > 3)) continue;

            if (child.Find("power") is not RectTransform powerRt)
                powerRt = child as RectTransform;
            if (powerRt == null) continue;

            var right = HudLayout.EdgeX(powerRt, rightEdge: false);
            // Ties keep the earlier child.
            if (right <= bestRight) continue;

            bestRight = right;
            found = powerRt;
        }

        return found;
    }

    private static RectTransform? FindFoodReference(RectTransform root)
    {
        var foodRoot = root.Find("Food/fx/vitals/food");
        if (foodRoot == null)
            foodRoot = root.Find("Food/fx/vitals");
        return foodRoot as RectTransform;
    }

    private static void Remember(RectTransform rt)
    {
        var id = rt.GetInstanceID();
        // Only the first sighting of an object records its base position, so repeated Apply calls
        // never overwrite it with a shifted one. A different object under a reused ID gets fresh
        // entries.
        if (Tracked.TryGetValue(id, out var existing) && existing == rt)
            return;

        Tracked[id] = rt;
        BasePositions[id] = rt.anchoredPosition;
    }

    public static void Restore(RectTransform? root)
    {
        // Destroyed entries are skipped. The root argument is not used.
        foreach (var pair in Tracked)
        {
            var rt = pair.Value;
            if (rt != null && BasePositions.TryGetValue(pair.Key, out var pos))
                rt.anchoredPosition = pos;
        }

        Tracked.Clear();
        BasePositions.Clear();
        Abilities.Clear();
    }
}
