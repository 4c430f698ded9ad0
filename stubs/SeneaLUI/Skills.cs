// Stand-in for the UI mod's skills page (SeneaLUI.Inv.SkillsView) with its gold buttons
// (SeneaLUI.Components.GoldButton) and confirm dialog, which hands a confirmed rebirth or
// prestige to the skills mod's panel controller; plus the inventory's cursor selection and
// recycle mode that other windows check.
using System;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace SeneaLUI.Components
{
    public class GoldButton
    {
        public RectTransform Root;
        private readonly TextMeshProUGUI _text;

        public GoldButton(Transform parent, string name, Vector2 pos)
        {
            Root = Hud.HudRoot.Make(parent, name, new Vector2(0f, 1f), new Vector2(120f, 32f), pos);
            _text = Inv.InventoryView.Label(Root, "text", "");
        }

        public TMP_Text Text => _text;
    }
}

namespace SeneaLUI.Inv
{
    using SeneaLUI.Components;

    public class SkillsView : MonoBehaviour
    {
        private GoldButton _reset;
        private GoldButton _prestige;
        private Action _onYes;
        /// <summary>Whether the player may prestige: the prestige button shows beside rebirth.</summary>
        public bool PrestigeShown = true;
        public string DialogTitle, DialogBody;
        public bool DialogOpen;

        private void Awake()
        {
            _reset = new GoldButton(transform, "rebirth", new Vector2(100f, -40f));
            _prestige = new GoldButton(transform, "prestige", new Vector2(230f, -40f));
        }

        private void Update() => LayoutButtons(PrestigeShown, Controller("GetTotalAllocated") is int n && n > 0);

        public void LayoutButtons(bool prestige, bool reset)
        {
            _reset.Text.text = Localization.instance.Localize(reset ? "$m2_sr_btn_reset" : "$m2_sr_btn_rebirth");
            _prestige.Text.text = Localization.instance.Localize("$m2_sr_btn_prestige");
            _prestige.Root.gameObject.SetActive(prestige && !reset);
        }

        public void ClickRebirth() => Ask(Localization.instance.Localize("$m2_sr_btn_rebirth"), "Start over with your skill points returned?", "Yes", () => Controller("OnRebirthConfirm"));

        public void ClickPrestige() => Ask(Localization.instance.Localize("$m2_sr_btn_prestige"), "Prestige now?", "Yes", () => Controller("OnPrestigeConfirm"));

        public void Ask(string title, string body, string yes, Action onYes)
        {
            DialogTitle = title;
            DialogBody = body;
            _onYes = onYes;
            DialogOpen = true;
        }

        public void Confirm()
        {
            DialogOpen = false;
            _onYes?.Invoke();
        }

        private static object Controller(string method)
        {
            Type t = Type.GetType("SkillsReworked.UI.SkillPanel.SkillUiController, SkillsReworked");
            MethodInfo m = t?.GetMethod(method, BindingFlags.Public | BindingFlags.Static);
            return m?.Invoke(null, null);
        }
    }

    /// <summary>The inventory's cursor selection: the item under the cursor and its drag layer.</summary>
    public static class Selection
    {
        public static ItemDrop.ItemData _pItem;
        public static Component _layer;

        public static void GatherAtCursor() { }
    }
}

namespace SeneaLUI.Mods
{
    /// <summary>The UI mod's recycle mode and the item in its recycle slot.</summary>
    public static class Recycle
    {
        public static bool On;
        public static ItemDrop.ItemData Item;
    }
}
