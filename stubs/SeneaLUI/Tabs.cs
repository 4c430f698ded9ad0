// Stand-in for the UI mod's character tabs: the extension API other mods register tabs with
// (SeneaL.API.CharacterTabs) and the inventory's tab strip (SeneaLUI.Inv.TabsView), which lays
// out its seven own tabs and then the visible extension tabs by Order; an extension tab sits in
// the strip's order as 7 + its index in CharacterTabs.All.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaL.API
{
    public class CharacterTab
    {
        public string ModKey { get; internal set; }
        public string Id { get; internal set; }
        public Func<string> Title { get; internal set; }
        public Action Open { get; internal set; }
        public string IconName { get; set; }
        public int Order { get; set; }
        public Func<string> Tip { get; set; }
        public Func<bool> Visible { get; set; }
        public Func<bool> Active { get; set; }
    }

    public static class CharacterTabs
    {
        private static readonly List<CharacterTab> Tabs = new List<CharacterTab>();

        public static IList<CharacterTab> All => Tabs;

        public static CharacterTab Add(string modKey, string tabId, Func<string> title, Action open)
        {
            var tab = new CharacterTab { ModKey = modKey, Id = tabId, Title = title, Open = open };
            Tabs.Add(tab);
            return tab;
        }
    }
}

namespace SeneaLUI.Inv
{
    using SeneaL.API;

    public class TabsView : MonoBehaviour
    {
        public const int OwnTabs = 7;
        private readonly List<int> _order = new List<int>();
        /// <summary>The tab buttons shown, left to right.</summary>
        public readonly List<GameObject> Buttons = new List<GameObject>();

        public IList<int> Order => _order;

        private void Update()
        {
            Layout();
            Place();
        }

        // The order: own tabs, then the visible extension tabs by their Order.
        public void Layout()
        {
            _order.Clear();
            for (int i = 0; i < OwnTabs; i++) _order.Add(i);
            var ext = Enumerable.Range(0, CharacterTabs.All.Count).Where(i => CharacterTabs.All[i].Visible?.Invoke() ?? true)
                .OrderBy(i => CharacterTabs.All[i].Order).ToList();
            foreach (int i in ext) _order.Add(OwnTabs + i);
        }

        // One button a tab in the order laid out.
        public void Place()
        {
            foreach (var b in Buttons) Destroy(b);
            Buttons.Clear();
            foreach (int slot in _order)
            {
                var button = Hud.HudRoot.Make(transform, slot < OwnTabs ? "tab" + slot : "tab_" + CharacterTabs.All[slot - OwnTabs].Id,
                    new Vector2(0f, 1f), new Vector2(40f, 40f), new Vector2(20f + Buttons.Count * 44f, -20f)).gameObject;
                if (slot >= OwnTabs)
                {
                    CharacterTab tab = CharacterTabs.All[slot - OwnTabs];
                    button.AddComponent<Image>().sprite = Theme.Icons.Get(tab.IconName ?? "");
                    button.AddComponent<Button>().onClick.AddListener(() => tab.Open?.Invoke());
                }
                Buttons.Add(button);
            }
        }
    }
}
