// Stand-in for the UI mod's tooltips (SeneaLUI.Components.Tooltip and Tip, SeneaLUI.Inv.Tips),
// its strings (SeneaLUI.Core.Loc) and its icon set (SeneaLUI.Theme.Icons, blank placeholder PNGs
// embedded as SeneaLUI.Icons.<name>.png). A tip is a title, a type line and rows in two
// columns: the first Split rows on the left.
using System.Collections.Generic;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;

namespace SeneaLUI.Components
{
    public class Tip
    {
        public class Row
        {
            public string Label = "";
            public string Value = "";
            public string Small = "";
            public bool Head;
            public bool Muted;
        }

        public string Title = "";
        public string Sub = "";
        public int Split;
        public readonly List<Row> Rows = new List<Row>();
        public int Version;

        public Row Head(string label) { var r = new Row { Label = label, Head = true }; Rows.Add(r); return r; }
        public Row Add(string label, string value) { var r = new Row { Label = label, Value = value }; Rows.Add(r); return r; }
    }

    public static class Tooltip
    {
        private static RectTransform _panel;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _sub;
        private static TextMeshProUGUI _left;
        private static TextMeshProUGUI _right;

        internal static void Create(Transform parent)
        {
            _panel = Hud.HudRoot.Make(parent, "SeneaLUI_Tooltip", new Vector2(0.5f, 0.5f), new Vector2(420f, 300f), Vector2.zero);
            _title = Text("title", 20f);
            _sub = Text("sub", 14f);
            _left = Text("left", 12f);
            _right = Text("right", 12f);
            _panel.gameObject.SetActive(false);
        }

        private static TextMeshProUGUI Text(string name, float size)
        {
            var t = Hud.HudRoot.Make(_panel, name, new Vector2(0f, 1f), new Vector2(200f, 24f), Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
            t.rectTransform.pivot = new Vector2(0f, 1f);
            t.fontSize = size;
            return t;
        }

        public static string LeftText => _left.text;
        public static string RightText => _right.text;
        public static bool Visible => _panel.gameObject.activeSelf;

        /// <summary>Hovering an item: its tip built and laid out.</summary>
        public static void ShowItem(ItemDrop.ItemData item)
        {
            Tip tip = Inv.Tips.ForItem(item);
            Build(tip);
            Layout();
        }

        public static void Hide() => _panel.gameObject.SetActive(false);

        public static void Build(Tip tip)
        {
            _title.text = tip.Title;
            _sub.text = tip.Sub;
            _sub.gameObject.SetActive(tip.Sub.Length > 0);
            _left.text = Column(tip.Rows, 0, tip.Split);
            _right.text = Column(tip.Rows, tip.Split, tip.Rows.Count);
            _panel.gameObject.SetActive(true);
        }

        private static string Column(List<Tip.Row> rows, int from, int to)
        {
            var sb = new StringBuilder();
            for (int i = from; i < to && i < rows.Count; i++)
                sb.Append(rows[i].Label).Append(rows[i].Value.Length > 0 ? " " + rows[i].Value : "").Append('\n');
            return sb.ToString().TrimEnd('\n');
        }

        public static void Layout()
        {
            _title.rectTransform.anchoredPosition = new Vector2(10f, -8f);
            _sub.rectTransform.anchoredPosition = new Vector2(10f, -32f);
            _left.rectTransform.anchoredPosition = new Vector2(10f, -56f);
            _right.rectTransform.anchoredPosition = new Vector2(215f, -56f);
        }
    }
}

namespace SeneaLUI.Core
{
    public static class Loc
    {
        public static string Stats => "Stats";
        public static string Damage => "Damage";
        public static string Defense => "Defense";
        public static string TipEffects => "Magic Effects";
        public static string SetTitle => "Set";
        public static string TipSetBonus => "Set bonus";
    }
}

namespace SeneaLUI.Inv
{
    using SeneaLUI.Components;

    public static class Tips
    {
        public static string Lang => "English";

        // The item's name, type line and the sections it has: Damage (a weapon), Defense
        // (armour), Stats, Magic Effects (an Epic Loot magic item) and Set. The UI mod splits rows
        // evenly.
        public static Tip ForItem(ItemDrop.ItemData item)
        {
            var tip = new Tip { Title = item.m_shared.m_name, Sub = item.m_shared.m_itemType.ToString() };
            HitData.DamageTypes d = item.m_shared.m_damages;
            if (d.GetTotalDamage() > 0f)
            {
                tip.Head(Core.Loc.Damage);
                var types = new[] { ("Blunt", d.m_blunt), ("Slash", d.m_slash), ("Pierce", d.m_pierce), ("Chop", d.m_chop), ("Pickaxe", d.m_pickaxe),
                    ("Fire", d.m_fire), ("Frost", d.m_frost), ("Lightning", d.m_lightning), ("Poison", d.m_poison), ("Spirit", d.m_spirit) };
                foreach (var (name, value) in types) if (value > 0f) tip.Add(name, value.ToString("0"));
            }
            if (item.m_shared.m_armor > 0)
            {
                tip.Head(Core.Loc.Defense);
                tip.Add("Armor", item.m_shared.m_armor.ToString());
            }
            tip.Head(Core.Loc.Stats);
            tip.Add("Weight", item.m_shared.m_weight.ToString("0.0"));
            tip.Add("Stack", item.m_stack.ToString());
            if (MagicEffects(item) is System.Collections.IEnumerable effects)
            {
                tip.Head(Core.Loc.TipEffects);
                foreach (object effect in effects)
                    tip.Add((string)effect.GetType().GetField("EffectType").GetValue(effect),
                        ((float)effect.GetType().GetField("EffectValue").GetValue(effect)).ToString("+0.#;-0.#") + "%");
            }
            tip.Split = (tip.Rows.Count + 1) / 2;
            tip.Version++;
            AddSet(tip, item);
            return tip;
        }

        // The effects of an Epic Loot magic item, when Epic Loot is loaded; null otherwise.
        private static object MagicEffects(ItemDrop.ItemData item)
        {
            foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var ext = asm.GetType("EpicLoot.ItemDataExtensions");
                object magic = ext?.GetMethod("GetMagicItem")?.Invoke(null, new object[] { item });
                if (magic != null) return magic.GetType().GetField("Effects").GetValue(magic);
            }
            return null;
        }

        // The set bonus rows of an item that belongs to a set.
        public static void AddSet(Tip tip, ItemDrop.ItemData item)
        {
            if (string.IsNullOrEmpty(item.m_shared.m_setName)) return;
            tip.Head(Core.Loc.SetTitle);
            tip.Add(item.m_shared.m_setName, "");
            tip.Split = (tip.Rows.Count + 1) / 2;
            tip.Version++;
        }
    }
}

namespace SeneaLUI.Theme
{
    public static class Icons
    {
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static Sprite Get(string name)
        {
            if (Cache.TryGetValue(name, out Sprite s)) return s;
            using (Stream stream = typeof(Icons).Assembly.GetManifestResourceStream("SeneaLUI.Icons." + name + ".png"))
            {
                if (stream == null) return null;
                var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                var tex = new Texture2D(2, 2);
                tex.LoadImage(bytes.ToArray());
                s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                s.name = name;
            }
            Cache[name] = s;
            return s;
        }
    }
}
