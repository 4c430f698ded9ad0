/*
 * Loads PNG icons embedded as manifest resources in the loaded "TalmeVik-UI" assembly and turns
 * them into sprites, caching each sprite by icon name. Get finds the assembly through UiAssembly,
 * reads the resource "SeneaLUI.Icons.<name>.png" into bytes, decodes them through LoadPng and
 * builds a centred sprite. A failure at any step returns null and caches nothing, so the next call
 * tries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CyveTix
{
    internal static class TalmeVikIcons
    {
        /// <summary>
        /// Keys ignore case, so "Gear" and "gear" share one entry.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        public static Sprite Get(string iconName)
        {
            if (string.IsNullOrEmpty(iconName))
                return null;
            Sprite cached;
            // Unity's overloaded null check also catches a destroyed sprite, which is then
            // rebuilt.
            if (_sprites.TryGetValue(iconName, out cached) && cached != null)
                return cached;

            Assembly ui = UiAssembly();
            if (ui == null)
                return null;
            string resourceName = "SeneaLUI.Icons." + iconName + ".png";
            Stream s = ui.GetManifestResourceStream(resourceName);
            if (s == null)
                return null;

            byte[] bytes;
            using (s)
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                bytes = ms.ToArray();
            }
            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // decoded image.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // When decoding fails nothing is cached, so a later call retries the load; the texture
            // made for this try is destroyed.
            if (!LoadPng(tex, bytes))
            {
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            tex.filterMode = FilterMode.Bilinear;

            // Pixels per unit is width/14, so every icon is 14 units wide whatever its pixel size;
            // a 28-pixel icon gives 2. A zero width falls back to 100.
            float ppu = tex.width > 0 ? tex.width / 14f : 100f;
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), ppu);
            _sprites[iconName] = sprite;
            return sprite;
        }

        private static bool LoadPng(Texture2D tex, byte[] bytes)
        {
            // ImageConversion.LoadImage is found by name on each call; if it is missing, or
            // throws, decoding counts as failed.
            Type t = AccessTools.TypeByName("UnityEngine.ImageConversion");
            MethodInfo m = t == null ? null : AccessTools.Method(t, "LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]) });
            if (m == null)
                return false;
            try { return (bool)m.Invoke(null, new object[] { tex, bytes }); }
            catch (Exception) { return false; }
        }

        private static Assembly _ui;
        private static Assembly UiAssembly()
        {
            // Only a found assembly is cached; a miss scans all loaded assemblies again on the
            // next call.
            if (_ui != null)
                return _ui;
            Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < all.Length; i++)
            {
                try
                {
                    // Assemblies whose GetName throws are skipped by the catch below.
                    if (string.Equals(all[i].GetName().Name, "TalmeVik-UI", StringComparison.OrdinalIgnoreCase))
                    {
                        _ui = all[i];
                        return _ui;
                    }
                }
                catch (Exception) { }
            }
            return null;
        }
    }
}
