using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CyveTix
{
    // Shared helpers for the HUD features: the player's level and XP from Skills Reworked, the
    // UI mod's food bar font, and sprites we draw with.
    internal static class CharacterExtras
    {
        private static Sprite _pixel;
        private static Sprite _plate;
        private static MethodInfo _level, _xp, _required;
        private static bool _looked;

        private static bool LookupApi()
        {
            if (!_looked)
            {
                _looked = true;
                Type api = ModTypes.Find("SkillsReworked", "SkillsReworked.Api.SkillsReworkedApi");
                if (api != null)
                {
                    _level = AccessTools.Method(api, "GetLevel", new[] { typeof(Player) });
                    _xp = AccessTools.Method(api, "GetXp", new[] { typeof(Player) });
                    _required = AccessTools.Method(api, "GetXpForNextLevel", new[] { typeof(Player) });
                }
            }
            return _level != null && _xp != null && _required != null;
        }

        private static float Read(MethodInfo m, Player player)
        {
            try
            {
                return Convert.ToSingle(m.Invoke(null, new object[] { player }));
            }
            catch (Exception)
            {
                return -1f;
            }
        }

        // The player's level, or -1 when there is no XP data.
        public static int Level(Player player)
        {
            if (player == null || !LookupApi()) return -1;
            return (int)Read(_level, player);
        }

        // Progress toward the next level, 0..1.
        public static float Fraction(Player player)
        {
            Xp(player, out float current, out float required);
            return required > 0f ? Mathf.Clamp01(current / required) : 0f;
        }

        public static void Xp(Player player, out float current, out float required)
        {
            current = 0f;
            required = 0f;
            if (player == null || !LookupApi()) return;
            current = Read(_xp, player);
            required = Read(_required, player);
        }

        public static string XpText(float xp)
        {
            return Mathf.RoundToInt(xp).ToString();
        }

        // The font of the UI mod's food bar label, when that bar exists.
        public static void CopyFoodBarFont(TextMeshProUGUI label)
        {
            Transform root = HudLayout.UiRoot;
            Transform food = root != null ? root.Find("Food/fx/vitals/food") : null;
            TMP_Text source = food != null ? food.GetComponentInChildren<TMP_Text>(true) : null;
            if (label == null || source == null || source.font == null) return;
            label.font = source.font;
            label.fontSharedMaterial = source.fontSharedMaterial;
        }

        // A neutral white panel with a soft one-pixel rim, nine-sliced; Images tint it through
        // their colour.
        public static Sprite Plate()
        {
            if (_plate) return _plate;
            var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                {
                    bool rim = x == 0 || y == 0 || x == 7 || y == 7;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, rim ? 0.85f : 1f));
                }
            tex.Apply();
            _plate = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(2f, 2f, 2f, 2f));
            return _plate;
        }

        private static readonly Color CraftFillFallback = new Color(0.13f, 0.11f, 0.09f, 0.9f);

        // The inner fill colour of the game's crafting panel (its "bkg" image), or a dark brown
        // while the inventory window is not built.
        public static Color CraftPanelInnerFill()
        {
            InventoryGui gui = InventoryGui.instance;
            Transform bkg = gui != null && gui.m_crafting != null ? gui.m_crafting.Find("bkg") : null;
            UnityEngine.UI.Image image = bkg != null ? bkg.GetComponent<UnityEngine.UI.Image>() : null;
            return image != null ? image.color : CraftFillFallback;
        }

        // A plain white sprite; Images tint it through their colour.
        public static Sprite PixelSprite()
        {
            if (_pixel) return _pixel;
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, Color.white);
            tex.Apply();
            _pixel = Sprite.Create(tex, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            return _pixel;
        }
    }
}
