using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    // Chat window background opacity. Per frame Tick reads config and sets only the alpha of
    // the panel's "bg" image, so a live .cfg change applies on the next frame and the panel
    // color the game or other mods drive is left alone. Re-finds the target when the panel
    // changes; no-op without a chat panel, where the accessor returns null.
    internal static class ChatBackground
    {
        /// <summary>
        /// Alpha writes are skipped while within this distance of the target, so a configured 0.5
        /// leaves an image at 0.505 untouched and the color is not rewritten every frame.
        /// </summary>
        private const float Epsilon = 0.01f;
        private static Image _bg;

        public static void Tick()
        {
            // The config entry is null until it is bound, and then nothing is touched.
            if (CyveTixPlugin.ChatBackgroundOpacity == null)
            {
                return;
            }

            // Out-of-range config values are pinned, for example 1.4 becomes 1 and -0.2 becomes 0.
            float opacity = Mathf.Clamp01(CyveTixPlugin.ChatBackgroundOpacity.Value);
            Image img = Find();
            if (img == null)
            {
                return;
            }

            Color c = img.color;
            if (Mathf.Abs(c.a - opacity) > Epsilon)
            {
                c.a = opacity;
                img.color = c;
            }
        }

        private static Image Find()
        {
            RectTransform panel = ChatWindowLayout.GetPanel();
            if (panel == null)
            {
                // Drop a reference that survived its panel (a managed Unity wrapper can
                // outlive the native object), so callers never run a Unity call on a
                // destroyed native backing.
                _bg = null;
                return null;
            }

            // The cached image is reused only while it is still a direct child of the current
            // panel; a new panel forces a fresh lookup by name.
            if (_bg != null && _bg.transform.parent == panel)
            {
                return _bg;
            }

            Transform t = panel.Find("bg");
            Image img = t != null ? t.GetComponent<Image>() : null;
            if (img == null)
            {
                return null;
            }

            _bg = img;
            return img;
        }
    }
}
