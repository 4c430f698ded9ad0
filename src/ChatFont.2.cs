using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace CyveTix
{
    /// <summary>
    /// Holds the chat font state between frames, so the font and size are only pushed again when
    /// the setting or the chat text object changes.
    /// </summary>
    internal static class ChatFont
    {
        public const float MinFontSize = 6f;
        public const float MaxFontSize = 64f;

        public static readonly string[] FontNames = new string[]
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
            "Valheim-Prstartk"
        };

        private static TMP_FontAsset _asset;
        private static string _appliedName;
        private static float _appliedSize;
        private static TMP_Text _loggedMissingFor;
        private static double _nextScan;
        private static bool _missingWarned;
        private static bool _foundNamesLogged;

        /// <summary>
        /// Keeps the size within 6 to 64. For example, 3 becomes 6, 100 becomes 64, and 16 stays
        /// 16.
        /// </summary>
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

        /// <summary>
        /// Returns null for an empty name, and null between scans. A failed lookup is retried at
        /// most every 2 seconds, because scanning every loaded font asset is costly.
        /// </summary>
        public static TMP_FontAsset Resolve(string name, double now)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // A cached asset whose name matches in any case is returned without a scan.
            if (_asset != null && string.Equals(_asset.name, name, StringComparison.OrdinalIgnoreCase))
            {
                return _asset;
            }
            if (now < _nextScan)
            {
                return null;
            }
            // The next scan is due even if this one finds nothing. At now = 10.5, no scan runs
            // again before 12.5.
            _nextScan = now + 2d;

            TMP_FontAsset[] assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            if (assets == null)
            {
                return null;
            }

            TMP_FontAsset prefix = null;
            for (int i = 0; i < assets.Length; i++)
            {
                TMP_FontAsset candidate = assets[i];
                if (candidate == null || candidate.name == null)
                {
                    continue;
                }
                // An exact match, ignoring case, wins over a prefix match. It also re-arms the
                // missing-font warning and the list of loaded names.
                if (string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    _asset = candidate;
                    _missingWarned = false;
                    _foundNamesLogged = false;
                    return candidate;
                }
                // Only the first asset whose name starts with the requested name is kept, so the
                // result depends on the order the assets were found in.
                if (prefix == null && candidate.name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    prefix = candidate;
                }
            }
            if (prefix != null)
            {
                _asset = prefix;
                _missingWarned = false;
                return prefix;
            }

            // Clears the cache so a stale asset is not returned for a name that no longer
            // resolves.
            _asset = null;
            return null;
        }

        /// <summary>
        /// Returns the names only once until an exact match resets the flag. Later calls return an
        /// empty string, which keeps repeated warnings short.
        /// </summary>
        public static string LoadedAssetNames()
        {
            if (_foundNamesLogged)
            {
                return string.Empty;
            }
            _foundNamesLogged = true;
            TMP_FontAsset[] assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            if (assets == null || assets.Length == 0)
            {
                return "none loaded";
            }
            List<string> names = new List<string>();
            for (int i = 0; i < assets.Length; i++)
            {
                if (assets[i] != null && !string.IsNullOrEmpty(assets[i].name))
                {
                    names.Add(assets[i].name);
                }
            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Runs every frame. It does nothing unless both the chat settings and the font setting are
        /// on.
        /// </summary>
        public static void Tick()
        {
            if (!CyveTixPlugin.ChatSettingsOn() || CyveTixPlugin.ChatFontSettingOn == null || !CyveTixPlugin.ChatFontSettingOn.Value)
            {
                return;
            }
            Chat chat = Chat.instance;
            if (chat == null || chat.m_output == null)
            {
                return;
            }

            string fontName = CyveTixPlugin.ChatFontAsset == null ? string.Empty : CyveTixPlugin.ChatFontAsset.Value;
            // Uses 16 when the size setting is absent, then clamps the value.
            float fontSize = ClampFontSize(CyveTixPlugin.ChatFontSize == null ? 16f : CyveTixPlugin.ChatFontSize.Value);
            bool wantName = !string.IsNullOrEmpty(fontName);

            // A null applied name counts as empty, so an empty font name with nothing applied yet
            // already counts as applied.
            bool nameApplied = string.Equals(_appliedName ?? string.Empty, fontName, StringComparison.OrdinalIgnoreCase);
            bool sizeApplied = _appliedSize == fontSize;
            // The chat text object is compared as well, so a newly created chat output gets the
            // font even when the settings are unchanged.
            if (nameApplied && sizeApplied && _loggedMissingFor == chat.m_output)
            {
                return;
            }

            TMP_FontAsset asset = wantName ? Resolve(fontName, Time.unscaledTimeAsDouble) : null;
            if (wantName && asset == null)
            {
                if (!_missingWarned)
                {
                    _missingWarned = true;
                    string found = LoadedAssetNames();
                    Debug.LogWarning("[CyveTix] Chat font asset not loaded: " + fontName + "  (loaded: " + found + ")");
                }
                // The size is still applied when the font is missing. The name is recorded as
                // applied, so no new lookup happens until the name, the size or the chat object
                // changes.
                Apply(chat.m_output, null, false, fontSize);
                _appliedName = fontName;
                _appliedSize = fontSize;
                _loggedMissingFor = chat.m_output;
                return;
            }

            Apply(chat.m_output, asset, wantName, fontSize);
            _appliedName = fontName;
            _appliedSize = fontSize;
            _loggedMissingFor = chat.m_output;
        }

        private static void Apply(TMP_Text text, TMP_FontAsset asset, bool wantName, float size)
        {
            if (text == null)
            {
                return;
            }
            try
            {
                // The font is only assigned when it differs, so TextMeshPro is not asked to
                // rebuild the text every frame.
                if (wantName && asset != null && !ReferenceEquals(text.font, asset))
                {
                    text.font = asset;
                }
                if (text.fontSize != size)
                {
                    text.fontSize = size;
                }
            }
            catch (Exception)
            {
                if (_loggedMissingFor != text)
                {
                    _loggedMissingFor = text;
                    Debug.LogWarning("[CyveTix] Could not set the chat font on the chat text.");
                }
            }
        }
    }
}
