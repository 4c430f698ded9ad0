// Stand-in for the UI mod's HUD (namespace SeneaLUI.Hud): HudRoot and the views CyveTix
// patches or reads. Each view does its plain work when HudRoot ticks it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI.Hud
{
    public class HudRoot : MonoBehaviour
    {
        /// <summary>The HUD root's transform, the parent for the UI mod's windows.</summary>
        public static Transform Root;
        public static HudRoot Instance { get; private set; }
        public static ShipView Ship { get; private set; }
        /// <summary>The UI mod's UI scale setting.</summary>
        public static float Scale = 1f;
        public VitalsView Vitals;
        public BossBarView BossBars;
        public CompassView Compass;
        public RectTransform Hotbar;
        private static HotbarView _hotbar;

        private void Awake()
        {
            Instance = this;
            Root = transform;
            var rt = (RectTransform)transform;
            Hotbar = Make(rt, "Hotbar", new Vector2(0.5f, 0f), new Vector2(480f, 64f), new Vector2(0f, 40f));
            Vitals = new VitalsView { Health = new Meter { Rect = Make(rt, "Vitals", new Vector2(0f, 0f), new Vector2(240f, 80f), new Vector2(160f, 60f)) } };
            BossBars = new BossBarView();
            Compass = new CompassView { Strip = Make(rt, "Compass", new Vector2(0.5f, 1f), new Vector2(600f, 32f), Vector2.zero) };
            Ship = new ShipView(Make(rt, "ShipWind", new Vector2(1f, 1f), new Vector2(48f, 48f), new Vector2(-120f, -200f)));
            if (Chat.instance != null) ChatSkin.Attach(Chat.instance);
            _hotbar = new HotbarView(Hotbar);
            BuildVitals(rt);
        }

        // Food gauge, guardian power and the ability row, each under "<Name>/fx/vitals".
        private static void BuildVitals(RectTransform rt)
        {
            RectTransform food = Path(rt, "Food/fx/vitals", new Vector2(160f, 140f));
            RectTransform gauge = Make(food, "food", new Vector2(0.5f, 0.5f), new Vector2(200f, 24f), Vector2.zero);
            var label = Make(gauge, "label", new Vector2(0.5f, 0.5f), new Vector2(200f, 24f), Vector2.zero).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            label.font = System.Array.Find(Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>(), f => f.name == "Valheim-Norse");
            RectTransform gp = Path(rt, "GuardianPower/fx/vitals", new Vector2(60f, 220f));
            Make(Make(gp, "gp0", new Vector2(0.5f, 0.5f), new Vector2(48f, 48f), Vector2.zero), "power", new Vector2(0.5f, 0.5f), new Vector2(40f, 40f), Vector2.zero);
            RectTransform abilities = Path(rt, "Abilities/fx/vitals", new Vector2(600f, 300f));
            for (int i = 0; i < 3; i++)
            {
                var ability = Make(abilities, "ability" + i, new Vector2(0.5f, 0.5f), new Vector2(48f, 48f), new Vector2(0f, i * 60f));
                Make(ability, "power", new Vector2(0.5f, 0.5f), new Vector2(40f, 40f), Vector2.zero);
                ability.gameObject.SetActive(false);
            }
        }

        private static RectTransform Path(RectTransform root, string path, Vector2 at)
        {
            RectTransform t = root;
            foreach (string part in path.Split('/'))
                t = Make(t, part, t == root ? Vector2.zero : new Vector2(0.5f, 0.5f), new Vector2(200f, 60f), t == root ? at : Vector2.zero);
            return t;
        }

        private void OnDestroy() { if (Instance == this) { Instance = null; Root = null; Ship = null; } }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            Vitals.Tick(p);
            _hotbar.Tick(p);
            BossBars.Scan(p);
            Ship.Tick(p);
            var c = new Vector3[4];
            Hotbar.GetWorldCorners(c);
            Compass.Place((RectTransform)transform, Scale, Screen.height - c[1].y, c[2].x, c[0].y);
            if (Chat.instance != null) ChatSkin.Fit(Chat.instance, false);
        }

        internal static RectTransform Make(Transform parent, string name, Vector2 anchor, Vector2 size, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }
    }

    /// <summary>One hotbar slot: the item the player holds at its inventory position and its stack count.</summary>
    public class HotbarSlot : MonoBehaviour
    {
        public int Index;
        public ItemDrop.ItemData Item;
        public TMPro.TextMeshProUGUI Count;
    }

    /// <summary>
    /// The hotbar: the shifted slot row p_rs_slots (keys 1-5) and the action frame (keys 6-8),
    /// both showing the items of the inventory's first row; the quiver frame is hidden. Slots are
    /// anchored at their frame's centre.
    /// </summary>
    public class HotbarView
    {
        public RectTransform Row;
        public RectTransform FrameActions;
        public RectTransform FrameQuiver;
        public readonly List<HotbarSlot> Slots = new List<HotbarSlot>();

        public HotbarView(RectTransform hotbar)
        {
            Row = HudRoot.Make(hotbar, "p_rs_slots", new Vector2(0f, 0.5f), new Vector2(320f, 64f), new Vector2(160f, 0f));
            FrameActions = HudRoot.Make(hotbar, "actions", new Vector2(1f, 0.5f), new Vector2(192f, 64f), new Vector2(-96f, 0f));
            FrameQuiver = HudRoot.Make(hotbar, "quiver", new Vector2(1f, 0.5f), new Vector2(64f, 64f), new Vector2(32f, 0f));
            FrameQuiver.gameObject.SetActive(false);
            for (int i = 0; i < 8; i++)
            {
                RectTransform parent = i < 5 ? Row : FrameActions;
                int at = i < 5 ? i : i - 5;
                var slot = HudRoot.Make(parent, "slot" + i, new Vector2(0.5f, 0.5f), new Vector2(64f, 64f), new Vector2(32f + at * 64f - parent.sizeDelta.x / 2f, 0f)).gameObject.AddComponent<HotbarSlot>();
                slot.Index = i;
                slot.Count = HudRoot.Make(slot.transform, "count", new Vector2(1f, 0f), new Vector2(30f, 16f), new Vector2(-15f, 8f)).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
                Slots.Add(slot);
            }
        }

        public void Tick(Player p)
        {
            foreach (var slot in Slots)
            {
                slot.Item = p != null ? p.GetInventory().GetItemAt(slot.Index, 0) : null;
                slot.Count.text = slot.Item != null && slot.Item.m_stack > 1 ? slot.Item.m_stack.ToString() : "";
            }
        }
    }

    /// <summary>The vitals view's look: bar thickness and width.</summary>
    public class Style
    {
        public static Style Current = new Style();
        public float Thick = 20f;
        public float Width = 240f;
    }

    public class Meter
    {
        public RectTransform Rect;
        public float Fill;
        public float Gap;

        public void Resize(float width, float height) => Rect.sizeDelta = new Vector2(width, height);
    }

    public class VitalsView
    {
        public Meter Health;
        public float _barH;

        public void Tick(Player player)
        {
            float health = player != null ? player.GetHealth() : 0f;
            float max = player != null ? player.GetMaxHealth() : 0f;
            float fill = max > 0f ? health / max : 0f;
            float width = Style.Current.Width;
            float height = Style.Current.Thick * 4f;
            float gap = Style.Current.Thick * 0.25f;
            _barH = height;
            Health.Resize(width, height);
            Health.Fill = fill;
            Health.Gap = gap;
        }
    }

    public class BossBarView
    {
        public const int Slots = 4;
        public float Range = 60f;
        private readonly List<Character> _want = new List<Character>();
        private readonly List<float> _dist = new List<float>();
        private int _extra;
        private Character _primary;

        public IList<Character> Wanted => _want;
        public int Extra => _extra;
        public Character Primary => _primary;

        // The bosses in range, nearest first, up to the view's slots; the rest are counted.
        public void Scan(Player p)
        {
            _want.Clear();
            _dist.Clear();
            if (p == null) { _extra = 0; _primary = null; return; }
            var near = new List<(Character c, float d)>();
            foreach (Character c in Character.GetAllCharacters())
            {
                float d = Vector3.Distance(c.transform.position, p.transform.position);
                if (c.IsBoss() && !c.IsDead() && d <= Range) near.Add((c, d));
            }
            near.Sort((a, b) => a.d.CompareTo(b.d));
            for (int i = 0; i < near.Count && i < Slots; i++) { _want.Add(near[i].c); _dist.Add(near[i].d); }
            _extra = near.Count - _want.Count;
            _primary = _want.Count > 0 ? _want[0] : null;
        }
    }

    public class CompassView
    {
        public RectTransform Strip;
        public float PlacedTop, PlacedRight, PlacedBottom;

        // Sits under the hotbar's top edge, right of its right edge, above its bottom.
        public void Place(RectTransform hud, float sc, float hotTop, float hotRight, float hotBottom)
        {
            PlacedTop = hotTop;
            PlacedRight = hotRight;
            PlacedBottom = hotBottom;
            Strip.localScale = new Vector3(sc, sc, 1f);
            Strip.anchoredPosition = new Vector2(hotRight, -hotTop + hotBottom);
        }

        // Pins the compass draws: not checked off, and no death pins.
        public bool Shown(Minimap.PinData pin) => !pin.m_checked && pin.m_type != Minimap.PinType.Death;

        public List<Minimap.PinData> Pins()
        {
            var shown = new List<Minimap.PinData>();
            if (Minimap.instance != null) foreach (var pin in Minimap.instance.GetPins()) if (Shown(pin)) shown.Add(pin);
            return shown;
        }
    }

    public class ShipView
    {
        public RectTransform Wind { get; }
        public bool WindShown { get; private set; }

        public ShipView(RectTransform wind) { Wind = wind; wind.gameObject.SetActive(false); }

        internal void Tick(Player p)
        {
            WindShown = p != null && p.GetControlledShip() != null;
            Wind.gameObject.SetActive(WindShown);
        }
    }

    /// <summary>The UI mod's notice stack: holds up to three notices for four seconds each.</summary>
    public static class Notices
    {
        public const int Max = 3;
        public static readonly List<(string Text, Sprite Icon, float Until)> Shown = new List<(string, Sprite, float)>();

        public static bool TryMessage(MessageHud hud, MessageHud.MessageType type, string text, int amount, Sprite icon)
        {
            Shown.RemoveAll(n => n.Until <= Time.time);
            if (Shown.Count >= Max) return false;
            Shown.Add((amount > 1 ? text + " x" + amount : text, icon, Time.time + 4f));
            return true;
        }
    }
}
