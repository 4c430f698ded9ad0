using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CyveTix;

internal static class TalmeVikIcons
{
    private static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
    private static Assembly _ui;

    /// <summary>PNG icons embedded under SeneaLUI.Icons (same assembly as TalmeVikUi).</summary>
    public static Sprite Get(string iconName)
    {
        if (string.IsNullOrEmpty(iconName))
        {
            return null;
        }

        // Only non-null cached sprites are returned, so an entry whose sprite was destroyed is
        // rebuilt.
        if (_sprites.TryGetValue(iconName, out Sprite s) && s != null)
        {
            return s;
        }

        Assembly uiAsm = UiAssembly();
        if (uiAsm == null)
        {
            return null;
        }

        string manifest = "SeneaLUI.Icons." + iconName + ".png";
        Stream st = uiAsm.GetManifestResourceStream(manifest);
        if (st == null)
        {
            return null;
        }

        byte[] data;
        using (MemoryStream ms = new MemoryStream())
        {
            st.CopyTo(ms);
            data = ms.ToArray();
        }

        // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's dimensions.
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!LoadPng(tex, data))
        {
            return null;
        }

        // Point filtering for pixel art; width/14 keeps ppu consistent with wider native bitmaps.
        tex.filterMode = FilterMode.Point;
        // A 14-pixel-wide icon gets ppu 14, so every icon spans one world unit across regardless
        // of its native width; the 100 fallback avoids dividing into a zero ppu.
        float ppu = (tex.width > 0 ? tex.width / 14f : 100f);
        Sprite spr = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
        _sprites[iconName] = spr;
        return spr;
    }

    private static bool LoadPng(Texture2D tex, byte[] bytes)
    {
        // ImageConversion is resolved by name at runtime so a Unity build without it yields no
        // icon instead of a load failure.
        Type imgConv = AccessTools.TypeByName("UnityEngine.ImageConversion");
        if (imgConv == null)
        {
            return false;
        }

        MethodInfo m = AccessTools.Method(imgConv, "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
        if (m == null)
        {
            return false;
        }

        try
        {
            return (bool)m.Invoke(null, new object[] { tex, bytes });
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static Assembly UiAssembly()
    {
        if (_ui != null)
        {
            return _ui;
        }

        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                // GetName can throw for some dynamic or broken assemblies, so each is checked
                // inside its own try.
                if (string.Equals(a.GetName().Name, "TalmeVik-UI", StringComparison.OrdinalIgnoreCase))
                {
                    _ui = a;
                    return _ui;
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        // A miss is not cached, so the next call scans again and finds the library once it has
        // loaded.
        return null;
    }
}
