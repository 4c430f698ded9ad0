// Stand-in for the Better Archery mod: while the local player wears a quiver it keeps a quiver
// model (QuiverGO, also listed in Patches.QuiverInstances) with a renderer, made and refreshed
// every frame by CreateOrUpdateQuiverVisual.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace BetterArchery
{
    [BepInPlugin("ishid4.mods.betterarchery", "Better Archery", "1.0.0")]
    public class BetterArchery : BaseUnityPlugin
    {
        public static GameObject QuiverGO;

        private void Update() => Patches.CreateOrUpdateQuiverVisual(Player.m_localPlayer);
    }

    public static class Patches
    {
        public static readonly List<GameObject> QuiverInstances = new List<GameObject>();

        public static void CreateOrUpdateQuiverVisual(Player player)
        {
            bool worn = false;
            if (player != null) foreach (var item in player.GetEquippedItems()) worn |= item.m_shared.m_name.ToLowerInvariant().Contains("quiver");
            if (!worn)
            {
                if (BetterArchery.QuiverGO != null) Object.Destroy(BetterArchery.QuiverGO);
                BetterArchery.QuiverGO = null;
                QuiverInstances.Clear();
                return;
            }
            if (BetterArchery.QuiverGO != null) return;
            BetterArchery.QuiverGO = new GameObject("BA_Quiver");
            BetterArchery.QuiverGO.AddComponent<MeshRenderer>();
            var arrows = new GameObject("BA_Arrows");
            arrows.transform.SetParent(BetterArchery.QuiverGO.transform, false);
            arrows.AddComponent<MeshRenderer>();
            QuiverInstances.Add(BetterArchery.QuiverGO);
        }
    }
}
