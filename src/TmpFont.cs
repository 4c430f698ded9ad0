using TMPro;
using UnityEngine;

namespace CyveTix
{
    // The game's own TMP font, for labels we create. Looked up among the loaded font assets
    // until found; Apply looks it up itself, so callers need not call Ensure first.
    internal static class TmpFont
    {
        private const string GameFont = "Valheim-AveriaSansLibre";

        private static TMP_FontAsset _font;

        public static void Ensure()
        {
            if (_font) return;
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f.name == GameFont) { _font = f; return; }
        }

        // Leaves the label's font alone while the game's font is not loaded.
        public static void Apply(TextMeshProUGUI label)
        {
            Ensure();
            if (label == null || !_font) return;
            label.font = _font;
            label.fontSharedMaterial = _font.material;
        }
    }
}
