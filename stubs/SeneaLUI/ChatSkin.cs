// Stand-in for the UI mod's chat skin: a panel with a "bg" image behind the game's chat window,
// laid out from a target position and size that Fit moves the panel to (or snaps to), with the
// chat log and input fitted inside it.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI.Hud
{
    public static class ChatSkin
    {
        public static readonly Vector2 DefaultPos = new Vector2(16f, 96f);
        public static readonly Vector2 DefaultSize = new Vector2(520f, 320f);

        private static RectTransform _panel;
        private static Vector2 _tgtPos, _tgtSize, _curPos, _curSize;
        private static bool _snapNext;
        private static int _budget;
        private static Vector2 _shift;
        private static bool _have;
        private static object _fitText;
        private static Vector2 _fitWin = new Vector2(-1f, -1f);
        private static float _fitScreen = -1f;
        /// <summary>The skin's log rebuild.</summary>
        public static Action<Terminal> UpdateChat = t => t.UpdateChat();

        public static RectTransform Panel => _panel;

        public static void Attach(Chat chat)
        {
            if (_panel != null) return;
            var go = new GameObject("SeneaLUI_Chat", typeof(RectTransform));
            _panel = (RectTransform)go.transform;
            _panel.SetParent(chat.m_chatWindow, false);
            _panel.SetAsFirstSibling();
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = Vector2.zero;
            var bg = new GameObject("bg", typeof(RectTransform)).AddComponent<Image>();
            bg.transform.SetParent(_panel, false);
            bg.rectTransform.anchorMin = Vector2.zero;
            bg.rectTransform.anchorMax = Vector2.one;
            bg.rectTransform.sizeDelta = Vector2.zero;
            bg.color = new Color(0.12f, 0.1f, 0.08f, 0.8f);
            _tgtPos = _curPos = DefaultPos;
            _tgtSize = _curSize = DefaultSize;
            _have = true;
            Fit(chat, true);
        }

        public static void Detach()
        {
            if (_panel != null) UnityEngine.Object.Destroy(_panel.gameObject);
            _panel = null;
            _have = false;
            _fitText = null;
        }

        // Moves the panel a step toward its target (or onto it when a snap is asked), then fits
        // the log and input inside it when the window or screen changed.
        public static void Fit(Chat chat, bool force)
        {
            if (_panel == null || chat == null) return;
            if (_snapNext) { _curPos = _tgtPos; _curSize = _tgtSize; _snapNext = false; }
            else { _curPos = Vector2.Lerp(_curPos, _tgtPos, 0.5f); _curSize = Vector2.Lerp(_curSize, _tgtSize, 0.5f); }
            _panel.anchoredPosition = _curPos + _shift;
            _panel.sizeDelta = _curSize;
            if (!force && _fitText == (object)chat.m_output && _fitWin == _curSize && _fitScreen == Screen.height) return;
            _fitText = chat.m_output;
            _fitWin = _curSize;
            _fitScreen = Screen.height;
            Place(chat.m_output.rectTransform, new Vector2(12f, 52f), _curSize - new Vector2(24f, 64f));
            Place((RectTransform)chat.m_input.transform, new Vector2(8f, 8f), new Vector2(_curSize.x - 16f, 34f));
        }

        private static void Place(RectTransform rt, Vector2 offset, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            rt.sizeDelta = size;
            rt.position = _panel.TransformPoint(offset);
        }
    }
}
