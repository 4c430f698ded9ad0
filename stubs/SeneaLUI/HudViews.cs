// Stand-in for the UI mod's HUD (namespace SeneaLUI.Hud): HudRoot and the views CyveTix
// patches or reads. Each view does its plain work when HudRoot ticks it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI.Hud
{
    public class HudRoot : MonoBehaviour
    {
        public static HudRoot Root { get; private set; }
        public static ShipView Ship { get; private set; }
        /// <summary>The UI mod's UI scale setting.</summary>
        public static float Scale = 1f;
        public VitalsView Vitals;
        public BossBarView BossBars;
        public CompassView Compass;
        public RectTransform Hotbar;

        private void Awake()
        {
            Root = this;
            var rt = (RectTransform)transform;
            Hotbar = Make(rt, "Hotbar", new Vector2(0.5f, 0f), new Vector2(480f, 64f), new Vector2(0f, 40f));
            Vitals = new VitalsView { Health = new Meter { Rect = Make(rt, "Vitals", new Vector2(0f, 0f), new Vector2(240f, 80f), new Vector2(160f, 60f)) } };
            BossBars = new BossBarView();
            Compass = new CompassView { Strip = Make(rt, "Compass", new Vector2(0.5f, 1f), new Vector2(600f, 32f), Vector2.zero) };
            Ship = new ShipView(Make(rt, "ShipWind", new Vector2(1f, 1f), new Vector2(48f, 48f), new Vector2(-120f, -200f)));
            if (Chat.instance != null) ChatSkin.Attach(Chat.instance);
        }

        private void OnDestroy() { if (Root == this) { Root = null; Ship = null; } }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            Vitals.Tick(p);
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
