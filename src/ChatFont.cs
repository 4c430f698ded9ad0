using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace CyveTix
{
    // Chat text font override and size. The chat text is the TMP m_output of the chat
    // window. Tick does nothing until a chat window exists; it reapplies only when the
    // configured name or size changed or the chat text is a different object, and Apply
    // writes only when the value differs, so it is idempotent.
    internal static class ChatFont
    {
        /// <summary>
        /// These bounds are applied to the configured size, so 3 becomes 6 and 100 becomes 64.
        /// </summary>
        public const float MinFontSize = 6f;
        public const float MaxFontSize = 64f;

        // Picker list of TMP font asset names. Values are the asset names, which is what
        // TMP_Text.font holds after assignment, so round-trip matches.
        public static readonly string[] FontNames = new[]
        {
            "AveriaSansLibre-Bold SDF",
            "Fallback-NotoSansNormal",
            "Fallback-NotoSansThin",
            "Fallback-NotoSerifNormal",
            "LiberationSans SDF",
            "LiberationSans SDF - Fallback",
            "NotoEmoji-Light SDF",
            "NotoEmoji-Regular SDF",
            "NotoSansArabic-Light SDF",
            "NotoSansArabic-Regular SDF",
            "NotoSansArmenian-ExtraLight SDF",
            "NotoSansArmenian-Regular SDF",
            "NotoSansBengali-ExtraLight SDF",
            "NotoSansBengali-Regular SDF",
            "NotoSansDevanagari-ExtraLight SDF",
            "NotoSansDevanagari-Regular SDF",
            "NotoSansGeorgian-ExtraLight SDF",
            "NotoSansGeorgian-Regular SDF",
            "NotoSansHebrew-Light SDF",
            "NotoSansHebrew-Regular SDF",
            "NotoSansJP-Regular SDF",
            "NotoSansJP-Thin SDF",
            "NotoSansKR-Regular SDF",
            "NotoSansKR-Thin SDF",
            "NotoSansMalayalam-ExtraLight SDF",
            "NotoSansMalayalam-Regular SDF",
            "NotoSansSC-Regular SDF",
            "NotoSansSC-Thin SDF",
            "NotoSansThai-ExtraLight SDF",
            "NotoSansThai-Regular SDF",
            "NotoSerifArmenian-Regular SDF",
            "NotoSerifBengali-Regular SDF",
            "NotoSerifDevanagari-Regular SDF",
            "NotoSerifGeorgian-Regular SDF",
            "NotoSerifJP-Regular SDF",
            "NotoSerifKR-Regular SDF",
            "NotoSerifMalayalam-Regular SDF",
            "NotoSerifSC-Regular SDF",
            "NotoSerifThai-Regular SDF",
            "Opensans - Fallback",
            "Valheim-AveriaSansLibre",
            "Valheim-AveriaSerifLibre",
            "Valheim-Norse",
            "Valheim-Norsebold",
            "Valheim-Prstartk",
        };

        public static float ClampFontSize(float size)
        {
            if (size < MinFontSize)
            {
                return MinFontSize;
            }
            if (size > MaxFontSize)
            {
                return MaxFontSize;
            }
            return size;
        }

        // Grab a loaded TMP font asset by name: an exact match first, else the first asset
        // whose name starts with the requested one. The FindObjectsOfTypeAll scan is cached
        // and repeated no more than once every two seconds while the asset keeps not
        // resolving, so a missing asset is not re-scanned every frame.
        private static TMP_FontAsset _asset;
        private static string _appliedName;
        private static float _appliedSize;
        private static TMP_Text _appliedText;
        private static double _nextScan;
        private static bool _missingWarned;
        private static bool _foundNamesLogged;

        public static TMP_FontAsset Resolve(string name, double now)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (_asset != null && string.Equals(_asset.name, name, StringComparison.OrdinalIgnoreCase))
            {
                return _asset;
            }
            // Throttle on unscaled seconds: a miss at 10.0 makes every call return null until
            // 12.0.
            if (now < _nextScan)
            {
                return null;
            }
            // The next scan time is pushed forward before scanning, so a found asset and a miss
            // both hold off the next scan for two seconds.
            _nextScan = now + 2.0;

            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            if (all == null)
            {
                return null;
            }

            TMP_FontAsset partial = null;
            for (int i = 0; i < all.Length; i++)
            {
                TMP_FontAsset a = all[i];
                if (a == null)
                {
                    continue;
                }
                if (string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    _asset = a;
                    // A hit, here or by prefix below, re-arms the one-time warning and the name
                    // listing, so a later miss logs again with a fresh list.
                    _missingWarned = false;
                    _foundNamesLogged = false;
                    return a;
                }
                if (partial == null && a.name != null && a.name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    partial = a;
                }
            }
            if (partial != null)
            {
                _asset = partial;
                _missingWarned = false;
                _foundNamesLogged = false;
                return partial;
            }

            // The cache is cleared on a miss so an asset for a previous name is never returned for
            // this one.
            _asset = null;
            return null;
        }

        // One-time listing of every TMP font asset actually loaded, logged the first time a
        // requested font does not resolve, so a font's exact runtime name can be read from
        // the log instead of guessed.
        public static string LoadedAssetNames()
        {
            if (_foundNamesLogged)
            {
                return string.Empty;
            }
            _foundNamesLogged = true;

            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            if (all == null || all.Length == 0)
            {
                return "none loaded";
            }
            List<string> names = new List<string>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && !string.IsNullOrEmpty(all[i].name))
                {
                    names.Add(all[i].name);
                }
            }
            return string.Join(", ", names);
        }

        // Chat is the scene singleton; while it or its output text is missing this is a no-op.
        public static void Tick()
        {
            if (!CyveTixPlugin.ChatSettingsOn()
                || CyveTixPlugin.ChatFontSettingOn == null
                || !CyveTixPlugin.ChatFontSettingOn.Value)
            {
                return;
            }

            Chat chat = Chat.instance;
            if (chat == null || chat.m_output == null)
            {
                return;
            }

            string name = CyveTixPlugin.ChatFontAsset == null ? string.Empty : CyveTixPlugin.ChatFontAsset.Value;
            // A missing size entry falls back to 16, which is then clamped like any configured
            // value.
            float size = ClampFontSize(CyveTixPlugin.ChatFontSize == null ? 16f : CyveTixPlugin.ChatFontSize.Value);
            bool wantName = !string.IsNullOrEmpty(name);

            // Only reapply when something changed, or a new chat text was created (fresh
            // m_output has no record, which _appliedText tracks alongside size).
            if (string.Equals(_appliedName ?? string.Empty, name, StringComparison.OrdinalIgnoreCase) && _appliedSize == size && _appliedText == chat.m_output)
            {
                return;
            }

            // Unscaled time keeps the two-second rescan throttle running while game time is paused
            // or slowed.
            double now = Time.unscaledTimeAsDouble;
            bool throttled = now < _nextScan;
            TMP_FontAsset asset = wantName ? Resolve(name, now) : null;
            if (wantName && asset == null)
            {
                // A miss inside the throttle was no scan: only the size is applied, and the name
                // is looked up again on a later tick.
                if (throttled) { Apply(chat.m_output, null, false, size); return; }
                // Warns once per run of misses, and the asset listing is logged only the first
                // time.
                if (!_missingWarned)
                {
                    _missingWarned = true;
                    string found = LoadedAssetNames();
                    Debug.LogWarning("[CyveTix] Chat font asset not loaded: " + name + "  (loaded: " + found + ")");
                }
                // On a miss only the size is applied. The name is still recorded, so the missing
                // font is not looked up again until the name, the size or the chat text object
                // changes.
                Apply(chat.m_output, null, false, size);
                _appliedName = name;
                _appliedSize = size;
                _appliedText = chat.m_output;
                return;
            }

            Apply(chat.m_output, asset, wantName, size);
            _appliedName = name;
            _appliedSize = size;
            _appliedText = chat.m_output;
        }

        private static void Apply(TMP_Text text, TMP_FontAsset asset, bool wantName, float size)
        {
            if (text == null)
            {
                return;
            }
            try
            {
                // An empty configured name never changes the font, so whatever font the text
                // already has stays.
                if (wantName && asset != null && !ReferenceEquals(text.font, asset))
                {
                    text.font = asset;
                }
                // Exact float comparison is enough here because the target is the clamped value
                // this method writes.
                if (text.fontSize != size)
                {
                    text.fontSize = size;
                }
            }
            catch (Exception)
            {
                if (_appliedText != text)
                {
                    _appliedText = text;
                    Debug.LogWarning("[CyveTix] Could not set the chat font on the chat text.");
                }
            }
        }
    }
}
