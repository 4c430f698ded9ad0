// Stand-in for the UI mod's plug-in class: once the game's Hud exists it builds its HUD,
// SeneaLUI_Hud under Hud.m_rootObject, with the HudRoot behaviour that ticks its views.
using BepInEx;
using UnityEngine;

namespace SeneaLUI
{
    [BepInPlugin(GUID, "TalmeVik UI", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "TalmeVik.UI";

        private void Awake() => Build();
        private void Update() => Build();

        private static void Build()
        {
            if (InventoryGui.instance != null && InventoryGui.instance.GetComponentInChildren<Inv.InventoryView>(true) == null)
                Hud.HudRoot.Make(InventoryGui.instance.transform, "SeneaLUI_Inventory", new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero).gameObject.AddComponent<Inv.InventoryView>();
            if (global::Hud.instance == null || Hud.HudRoot.Instance != null) return;
            var go = new GameObject("SeneaLUI_Hud", typeof(RectTransform));
            go.transform.SetParent(global::Hud.instance.m_rootObject.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            go.AddComponent<Hud.HudRoot>();
            Components.Tooltip.Create(go.transform);
        }
    }
}
