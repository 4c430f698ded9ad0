using UnityEngine;

namespace CyveTix
{
    // Shared helpers for the HUD features: sprites we draw with.
    internal static class CharacterExtras
    {
        private static Sprite _pixel;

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
