/*
 * Moves and resizes the chat panel of an optional chat skin type that is looked up by name at
 * runtime, reading and writing its private static state and the game's Terminal fields through
 * reflection. Apply resolves those members, hooks Canvas.willRenderCanvases, patches the skin's
 * Fit, Chat.Update and Terminal.AddString, and makes config changes call Tick. Tick waits until
 * the panel layout has held steady over several checks and records it as the base. Place then adds
 * the configured offsets, writes the result into the skin's target fields and docks the log and
 * input box, moving the log under a RectMask2D clip when the height shrinks. Restore undoes all of
 * this once every offset is zero, and all shared state lives in the static fields below.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace CyveTix
{
    /// <summary>
    /// Freely placeable and resizable chat window.
    ///
    /// The base layout is the size and position that the installed chat skin produced.
    /// Position and size options are offsets applied on top of that layout.
    ///
    /// When no chat skin is installed the window keeps Valheim's default position.
    /// </summary>
    internal static class ChatWindowLayout
    {
        /// <summary>
        /// Scratch buffer that BottomLeft fills through GetWorldCorners, so its contents are only
        /// valid until the next call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// A window smaller than this in either direction is rejected.
        /// </summary>
        private const float MinEdge = 80f;

        /// <summary>
        /// Height of the docked input box, and its inset from the panel's edges, both used by
        /// KeepInput.
        /// </summary>
        private const float InputH = 34f;
        private const float InputPad = 8f;
        private const float InputGap = 10f;

        /// <summary>
        /// Handles to the skin's fields, all read and written with a null target, so they must be
        /// static; _bound needs the first six of them.
        /// </summary>
        private static FieldInfo _panelField;
        private static FieldInfo _tgtPos;
        private static FieldInfo _tgtSize;
        private static FieldInfo _curPos;
        private static FieldInfo _curSize;
        private static FieldInfo _snapNext;
        /// <summary>
        /// Skin methods used only by Restore to detach and re-attach the chat.
        /// </summary>
        private static MethodInfo _detach;
        private static MethodInfo _attach;

        /// <summary>
        /// Terminal fields, read through a Chat instance because Chat derives from Terminal; a
        /// scroll height of 0 is treated as the newest line.
        /// </summary>
        private static FieldInfo _scrollHeight;
        private static FieldInfo _chatBuffer;
        /// <summary>
        /// Cap on visible buffer lines, saved into _savedMax and overridden while the log is
        /// clipped.
        /// </summary>
        private static FieldInfo _maxVisible;
        /// <summary>
        /// Skin field holding an Action&lt;Terminal&gt; that RefreshLog invokes to rebuild the log
        /// text.
        /// </summary>
        private static FieldInfo _updateChat;

        // Skin state read and reset through reflection.
        private static FieldInfo _budget;
        /// <summary>
        /// Skin cache fields cleared by ClearFitCache, and the flag SkinHave reads to tell whether
        /// the skin has applied itself.
        /// </summary>
        private static FieldInfo _shift;
        private static FieldInfo _have;
        private static FieldInfo _fitText;
        private static FieldInfo _fitWin;
        private static FieldInfo _fitScreen;

        /// <summary>
        /// True only when the panel, target, current and snap fields all resolved; Tick and
        /// ChatUpdatePostfix do nothing without it, and the render hook is only installed with it.
        /// </summary>
        private static bool _bound;

        // Skin size the layout builds on. Valheim's default while off.
        private static Vector2 _basePos;
        private static Vector2 _baseSize;

        // Skin layout used to keep the log inside the panel when it grows.
        private static Vector3 _panelBL;
        /// <summary>
        /// World-space bottom-left corners of panel and log, taken in the same Capture call, so
        /// Place can move the log by exactly the distance the panel's corner moved.
        /// </summary>
        private static Vector3 _logBL;
        private static float _logW;
        private static float _logH;
        /// <summary>
        /// _haveBase gates Place and FitPostfix and is set only when the captured log is larger
        /// than 1 unit each way; _haveInput records whether the input box had a RectTransform.
        /// </summary>
        private static bool _haveBase;
        private static bool _haveInput;

        // True once our written position has been put on the panel.
        private static bool _touched;

        // True while HideChat has the panel hidden.
        private static bool _hidden;

        // Offset and size the user last asked for.
        private static Vector2 _lastOffset;
        private static Vector2 _lastDelta;

        // Mask that clips the log, and the log's layout before it was moved under it.
        private static RectTransform _clip;
        private static Transform _logParent;
        private static Vector2 _logAnchorMin;
        private static Vector2 _logAnchorMax;
        private static Vector2 _logPivot;
        private static Vector2 _logPos;
        private static Vector2 _logSize;
        /// <summary>
        /// _clipped marks that the log's original layout has been saved; _renderHooked keeps a
        /// second Apply from subscribing OnBeforeRender twice; _rendering stops OnBeforeRender from
        /// running inside itself.
        /// </summary>
        private static bool _clipped;
        private static bool _renderHooked;
        private static bool _rendering;
        /// <summary>
        /// Lines that fit in the clipped log, also used as the paging step; 0 means unclipped, and
        /// paging then steps by 5.
        /// </summary>
        private static int _clipLines;
        /// <summary>
        /// Original visible-buffer cap, where -1 means nothing is saved, so only the first clip
        /// records it.
        /// </summary>
        private static int _savedMax = -1;
        private static TextOverflowModes _logOverflow;
        private static TextAlignmentOptions _logAlign;
        private static bool _savedStyle;
        /// <summary>
        /// Set once the idle restore has run, so switching off restores a single time.
        /// </summary>
        private static bool _idleRestored;

        // Panel layout seen last. It is adopted once it stays the same for a few checks.
        private static Vector2 _seenPos;
        private static Vector2 _seenSize;
        /// <summary>
        /// Number of consecutive checks in which the panel stayed within 1 unit of _seenPos and
        /// _seenSize.
        /// </summary>
        private static int _stable;

        /// <summary>
        /// With the skin type missing nothing is bound or patched and _bound stays false, which
        /// turns the other entry points into no-ops. Each patch target is looked up and skipped on
        /// its own if it is absent.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            Type skinType = AccessTools.TypeByName("SeneaLUI.Hud.ChatSkin");
            if (skinType == null) return; // Skin not installed.

            _panelField = AccessTools.Field(skinType, "_panel");
            _tgtPos = AccessTools.Field(skinType, "_tgtPos");
            _tgtSize = AccessTools.Field(skinType, "_tgtSize");
            _curPos = AccessTools.Field(skinType, "_curPos");
            _curSize = AccessTools.Field(skinType, "_curSize");
            _snapNext = AccessTools.Field(skinType, "_snapNext");
            _detach = AccessTools.Method(skinType, "Detach");
            // Attach is looked up by its exact (Chat) signature, so no other overload can match.
            _attach = AccessTools.Method(skinType, "Attach", new[] { typeof(Chat) });

            _scrollHeight = AccessTools.Field(typeof(Terminal), "m_scrollHeight");
            _chatBuffer = AccessTools.Field(typeof(Terminal), "m_chatBuffer");
            _maxVisible = AccessTools.Field(typeof(Terminal), "m_maxVisibleBufferLength");
            _updateChat = AccessTools.Field(skinType, "UpdateChat");
            _budget = AccessTools.Field(skinType, "_budget");
            _shift = AccessTools.Field(skinType, "_shift");
            _have = AccessTools.Field(skinType, "_have");
            _fitText = AccessTools.Field(skinType, "_fitText");
            _fitWin = AccessTools.Field(skinType, "_fitWin");
            _fitScreen = AccessTools.Field(skinType, "_fitScreen");

            // Detach, Attach and the Terminal fields are left out here and are checked for null
            // where they are used.
            _bound = _panelField != null && _tgtPos != null && _tgtSize != null
                  && _curPos != null && _curSize != null && _snapNext != null;

            if (_bound && !_renderHooked)
            {
                // Runs right before the canvases render.
                Canvas.willRenderCanvases += OnBeforeRender;
                _renderHooked = true;
            }

            // Running Place after the skin's Fit means the skin's own layout pass is immediately
            // replaced by base plus offsets.
            MethodInfo fit = AccessTools.Method(skinType, "Fit", new[] { typeof(Chat), typeof(bool) });
            if (fit != null)
            {
                harmony.Patch(fit, postfix: new HarmonyMethod(typeof(ChatWindowLayout),
                    nameof(FitPostfix)));
            }

            MethodInfo chat = AccessTools.Method(typeof(Chat), "Update");
            if (chat != null)
            {
                harmony.Patch(chat, postfix: new HarmonyMethod(typeof(ChatWindowLayout),
                    nameof(ChatUpdatePostfix)));
            }

            // As a prefix it runs before the new line is added, so a scroll reset applies to the
            // rebuild that adds it.
            MethodInfo addString = AccessTools.Method(typeof(Terminal), "AddString", new[] { typeof(string) });
            if (addString != null)
            {
                harmony.Patch(addString, prefix: new HarmonyMethod(typeof(ChatWindowLayout), nameof(AddStringPrefix)));
            }

            // Re-apply the layout whenever one of these settings changes.
            Bind(CyveTixPlugin.ChatWindowRecommendedLayout);
            // Each change runs Tick at once, so Tick must cope with being called before any base
            // has been captured.
            Bind(CyveTixPlugin.ChatWindowPosX);
            Bind(CyveTixPlugin.ChatWindowPosY);
            Bind(CyveTixPlugin.ChatWindowWidth);
            Bind(CyveTixPlugin.ChatWindowHeight);
        }

        /// <summary> Recompute after a config change. </summary>
        public static void Tick()
        {
            // _hidden holds the state already applied. When HideChat turns on, _hidden is still
            // false, so SetActive(false) hides the panel and the flag flips to true. With no panel
            // the flag is left as it is and the switch is retried on the next call.
            if (!_bound) return;
            // The panel is hidden while HideChat is on and shown again once it is off.
            RectTransform panel = GetPanel();
            if (panel != null && _hidden != Hidden()) { panel.gameObject.SetActive(_hidden); _hidden = !_hidden; }
            if (Hidden()) return;

            // _touched means Place has moved the panel since the last restore, and a clear
            // _idleRestored means no restore has run since the layout was last on. After Restore
            // both conditions are false, so later calls skip it.
            if (!UserOn())
            {
                // Back to defaults. The flag makes sure the config only puts us
                // back once instead of resetting any ChatSkin move every frame.
                if (_touched || !_idleRestored) { Restore(); _idleRestored = true; }
                return;
            }

            // Cleared so that switching the layout off again triggers one more restore.
            _idleRestored = false;
            // Capture keeps returning false until the layout has been stable for three checks, and
            // Place only runs once a base exists.
            if (!_haveBase) Capture();
            if (_haveBase) Place();
        }

        /// <summary> Runs after ChatSkin.Fit has applied the settled layout. </summary>
        public static void FitPostfix()
        {
            // Skipped until Capture has a base, so the skin's first layouts pass through untouched
            // and can be recorded.
            if (!UserOn() || Hidden() || !_haveBase) return;
            Place();
        }

        /// <summary> Snap the log to its newest line when a message arrives. </summary>
        public static void AddStringPrefix(Terminal __instance)
        {
            // Only the chat Terminal is handled; the prefix returns nothing, so the original
            // AddString always runs.
            var chat = __instance as Chat;
            if (chat == null || Hidden() || !AutoScrollOn()) return;
            // An open input box means the user may be paging back with Page Up, so the view is not
            // pulled to the bottom.
            if (InputOpen(chat)) return; // Picking back through history. Leave it.

            JumpToLatest(chat);
        }

        /// <summary> Keep the input box under the window and handle keys. </summary>
        public static void ChatUpdatePostfix()
        {
            if (!_bound || Hidden()) return;
            Chat chat = Chat.instance;
            if (chat == null || chat.m_input == null) return;
            RectTransform input = chat.m_input.transform as RectTransform;
            if (input == null) return;

            // The input must not stay under the mask, or RectMask2D would cut it; reparenting with
            // true keeps its world position.
            if (_clip != null && input.IsChildOf(_clip))
            {
                Transform window = chat.m_chatWindow != null ? chat.m_chatWindow : input.parent;
                input.SetParent(window, true);
            }

            // Without an active layout only the paging keys are handled.
            if (!UserOn() || !_haveBase) { HandleKeys(chat); return; }

            RectTransform panel = GetPanel();
            if (panel == null) return;

            KeepInput(panel, input);
            HandleKeys(chat);
        }
        
        private static void Bind(ConfigEntry<float> entry)
        {
            // Sender and event arguments are ignored; every change simply recomputes.
            if (entry != null) entry.SettingChanged += (_, __) => Tick();
        }

        private static void Bind(ConfigEntry<int> entry)
        {
            if (entry != null) entry.SettingChanged += (_, __) => Tick();
        }

        private static void Bind(ConfigEntry<bool> entry)
        {
            if (entry != null) entry.SettingChanged += (_, __) => Tick();
        }

        /// <summary>
        /// A missing entry counts as off.
        /// </summary>
        private static bool RecommendedOn()
        {
            return CyveTixPlugin.ChatWindowRecommendedLayout != null
                && CyveTixPlugin.ChatWindowRecommendedLayout.Value;
        }

        /// <summary>
        /// With the recommended layout on, these four getters return fixed built-in offsets in
        /// place of the config values.
        /// </summary>
        private static float LayoutPosX()
        {
            return RecommendedOn() ? 84f : Cfg(CyveTixPlugin.ChatWindowPosX);
        }

        private static float LayoutPosY()
        {
            return RecommendedOn() ? -88f : Cfg(CyveTixPlugin.ChatWindowPosY);
        }

        private static float LayoutWidth()
        {
            return RecommendedOn() ? -88f : Cfg(CyveTixPlugin.ChatWindowWidth);
        }

        private static float LayoutHeight()
        {
            return RecommendedOn() ? -9f : Cfg(CyveTixPlugin.ChatWindowHeight);
        }

        /// <summary>
        /// A missing entry counts as not hidden.
        /// </summary>
        private static bool Hidden()
        {
            return CyveTixPlugin.HideChat != null && CyveTixPlugin.HideChat.Value;
        }

        private static bool AutoScrollOn()
        {
            // A missing entry counts as on.
            return CyveTixPlugin.ChatAutoScrollOnNewMessage == null
                || CyveTixPlugin.ChatAutoScrollOnNewMessage.Value;
        }

        private static bool InputOpen(Chat chat)
        {
            // activeInHierarchy also reports the box as closed when one of its parents is
            // inactive.
            return chat != null && chat.m_input != null && chat.m_input.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// The write is skipped when already at 0; a missing field or a failed reflection call or
        /// cast leaves the scroll unchanged.
        /// </summary>
        private static void JumpToLatest(Chat chat)
        {
            if (_scrollHeight == null || chat == null) return;

            try
            {
                if ((int)_scrollHeight.GetValue(chat) == 0) return;
                _scrollHeight.SetValue(chat, 0);
            }
            catch (Exception)
            {
            }
        }

        private static bool UserOn()
        {
            // Approximately treats tiny float noise as zero, so an entry holding 0.0000001 does
            // not switch the layout on. Any non-zero offset or size change turns it on.
            if (RecommendedOn()) return true;

            return !Mathf.Approximately(Cfg(CyveTixPlugin.ChatWindowPosX), 0f)
                || !Mathf.Approximately(Cfg(CyveTixPlugin.ChatWindowPosY), 0f)
                || !Mathf.Approximately(Cfg(CyveTixPlugin.ChatWindowWidth), 0f)
                || !Mathf.Approximately(Cfg(CyveTixPlugin.ChatWindowHeight), 0f);
        }

        private static float Cfg(ConfigEntry<float> entry)
        {
            return entry != null ? entry.Value : 0f;
        }

        private static float Cfg(ConfigEntry<int> entry)
        {
            // Integer entries are widened to float so UserOn and the layout getters compare one
            // type.
            return entry != null ? entry.Value : 0f;
        }

        private static bool SkinHave()
        {
            try
            {
                // A missing field, a non-bool value or a reflection failure all read as false.
                return _have != null && _have.GetValue(null) is bool b && b;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary> Record the skin layout the first time it is in place. </summary>
        private static bool Capture()
        {
            // Once _touched is set it refuses to capture, so the panel position written by this
            // class is never adopted as the skin's base.
            if (_haveBase || _touched) return _haveBase;

            Chat chat = Chat.instance;
            RectTransform panel = GetPanel();
            // Any missing piece restarts the stability count.
            if (chat == null || chat.m_output == null || panel == null || !SkinHave())
            {
                _stable = 0;
                return false;
            }

            Vector2 pos = panel.anchoredPosition;
            Vector2 size = panel.sizeDelta;
            // A panel under MinEdge on either side is rejected, for example 60 by 200.
            if (size.x < MinEdge || size.y < MinEdge)
            {
                _stable = 0;
                return false;
            }

            // Adopt it only after it stops changing.
            if ((pos - _seenPos).sqrMagnitude > 1f || (size - _seenSize).sqrMagnitude > 1f)
            {
                _seenPos = pos;
                _seenSize = size;
                _stable = 0;
                return false;
            }

            _stable++;
            if (_stable < 3) return false;
            
            _basePos = pos;
            _baseSize = size;

            // World corners and log size are taken now, while the skin's own layout is in place,
            // and become the anchor for all later moves.
            _panelBL = BottomLeft(panel);
            _logBL = BottomLeft(chat.m_output.rectTransform);
            _logW = chat.m_output.rectTransform.rect.width;
            _logH = chat.m_output.rectTransform.rect.height;

            _haveInput = chat.m_input != null && chat.m_input.transform is RectTransform;
            // A zero-sized log leaves _haveBase false, and because _stable is not reset the next
            // matching check tries again.
            _haveBase = _logW > 1f && _logH > 1f;
            return _haveBase;
        }

        private static void Place()
        {
            Chat chat = Chat.instance;
            RectTransform panel = GetPanel();
            if (chat == null || chat.m_output == null || panel == null) return;

            // Example: base position (100, 50) and size (400, 300) with PosX 20, PosY -10, Width
            // -100 and Height 0 give position (120, 40) and size (300, 300). A Width of -350 would
            // give 50, which is raised to MinEdge 80.
            float extraW = LayoutWidth();
            float extraH = LayoutHeight();
            Vector2 offset = new Vector2(LayoutPosX(), LayoutPosY());

            // Offset the skin layout by the configured position and size.
            Vector2 pos = _basePos + offset;
            Vector2 size = new Vector2(
                Mathf.Max(MinEdge, _baseSize.x + extraW),
                Mathf.Max(MinEdge, _baseSize.y + extraH));

            // The skin's target and current fields are written first and snap is requested, so the
            // skin settles on this layout and does not animate back to its own.
            WriteTgt(pos, size);
            panel.anchoredPosition = pos;
            panel.sizeDelta = size;
            // Place only runs while not hidden, so an inactive panel is shown again here.
            if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);

            // The log takes the same width and height deltas as the panel, floored at 40 by 20.
            float logW = Mathf.Max(40f, _logW + extraW);
            float logH = Mathf.Max(20f, _logH + extraH);

            // A height shrink of more than half a unit switches to masking. The clip height
            // matches the 52 and 8 ClipLog uses, so the line count fits the mask; for example a
            // 300-high panel gives 240, and with font size 18 and no spacing that is 13 lines.
            if (extraH < -0.5f)
            {
                // Messages stay at the bottom of the clipped log area.
                float top = 52f;
                float clipH = Mathf.Max(20f, size.y - top - 8f);
                _clipLines = LinesFor(chat.m_output, clipH);

                // The line budget and visible cap are set before clipping, so the log holds only
                // as many lines as the mask can show.
                PinLatest(chat, _clipLines);
                ClipLog(panel, chat.m_output);
            }
            else
            {
                ReleaseClip(chat.m_output);

                // Keep the bottom anchor
                Vector3 delta = BottomLeft(panel) - _panelBL;
                FitBox(chat.m_output.rectTransform, _logBL + delta, logW, logH);

                // Only a narrower width changes wrapping; a wider or unchanged width leaves the
                // current mode.
                if (extraW < -0.5f)
                {
                    // Let the narrowed text area wrap.
                    chat.m_output.textWrappingMode = TextWrappingModes.Normal;
                }
            }

            if (_haveInput && chat.m_input != null)
            {
                if (chat.m_input.transform is RectTransform input) KeepInput(panel, input);
            }

            // _touched blocks re-capture, enables OnBeforeRender, and lets Tick restore once the
            // layout is switched off.
            _lastOffset = offset;
            _lastDelta = new Vector2(extraW, extraH);
            _touched = true;
        }

        /// <summary> Lines that fit in a log of this height. </summary>
        private static int LinesFor(TMP_Text text, float height)
        {
            // The line height is the font size plus any positive line spacing, falling back to 18
            // below 8. The result is clamped to 1 through 40; for example a height of 240 with
            // font size 20 and spacing -5 gives 12.
            float line = 18f;
            if (text != null) line = text.fontSize + Mathf.Max(0f, text.lineSpacing);
            if (line < 8f) line = 18f;
            return Mathf.Clamp(Mathf.FloorToInt(height / line), 1, 40);
        }
        
        private static void PinLatest(Chat chat, int lines)
        {
            // The skin's line budget is written first, and the log is rebuilt only if that budget
            // actually changed.
            bool changed = SetBudget(lines);

            if (_maxVisible != null && chat != null)
            {
                try
                {
                    // The game's cap is saved only on the first clip, since -1 marks nothing
                    // saved, so RestoreVisible returns the original value.
                    if (_savedMax < 0) _savedMax = (int)_maxVisible.GetValue(chat);
                    _maxVisible.SetValue(chat, Mathf.Clamp(lines, 1, 40));
                }
                catch (Exception)
                {
                }
            }

            if (changed) RefreshLog(chat, toLatest: false);
        }

        /// <summary> Page Up / Page Down step through the message history. </summary>
        private static void HandleKeys(Chat chat)
        {
            // Keys count only while the input box is active. Pressing both keys in the same frame
            // cancels out, and Page Up scrolls back by a positive step.
            if (chat == null || chat.m_input == null || !chat.m_input.gameObject.activeInHierarchy) return;

            int step = _clipLines > 0 ? _clipLines : 5;
            int delta = 0;
            if (ZInput.GetKeyDown(KeyCode.PageUp, true)) delta += step;
            if (ZInput.GetKeyDown(KeyCode.PageDown, true)) delta -= step;
            if (delta == 0) return;

            ShiftScroll(chat, delta);
        }

        private static void ShiftScroll(Chat chat, int delta)
        {
            if (_scrollHeight == null || chat == null) return;

            try
            {
                // The scroll limit is the buffer size minus one page. Example: 50 buffered lines
                // with a step of 13 give a limit of 37, so 30 plus 13 is clamped to 37. With fewer
                // lines than a page the limit is 0 and paging does nothing; a target equal to the
                // current value skips the rebuild.
                int current = (int)_scrollHeight.GetValue(chat);
                int buffered = 0;
                if (_chatBuffer != null && _chatBuffer.GetValue(chat) is IList buffer) buffered = buffer.Count;

                int step = _clipLines > 0 ? _clipLines : 5;
                int bottom = Mathf.Max(0, buffered - step);
                int target = Mathf.Clamp(current + delta, 0, bottom);
                if (target == current) return;

                _scrollHeight.SetValue(chat, target);
                RefreshLog(chat, toLatest: false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary> Seed the line budget so the panel is full from the first message. </summary>
        /// <returns>True when the value changed and the log needs a rebuild.</returns>
        private static bool SetBudget(int lines)
        {
            // A missing field or a failed write reports no change; a value that is not an int is
            // always overwritten.
            if (_budget == null) return false;
            try
            {
                object current = _budget.GetValue(null);
                if (current is int value && value == lines) return false;

                _budget.SetValue(null, lines);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary> Rebuild the log, optionally back to the newest line. </summary>
        private static void RefreshLog(Chat chat, bool toLatest)
        {
            try
            {
                // The scroll reset comes before the rebuild so the rebuild shows the newest line;
                // without an Action<Terminal> in the field nothing is rebuilt.
                if (toLatest && _scrollHeight != null) _scrollHeight.SetValue(chat, 0);

                if (_updateChat != null && _updateChat.GetValue(null) is Action<Terminal> update)
                {
                    update(chat);
                }
            }
            catch (Exception)
            {
            }
        }

        // -- Clip ----------------------------------------------------------------------

        /// <summary>
        /// Mask the log to its area in the panel, below the top row.
        ///
        /// Only the log text is masked. The input box stays visible.
        /// The text keeps its wrapped lines and is shown from the bottom.
        /// </summary>
        private static void ClipLog(RectTransform panel, TMP_Text output)
        {
            RectTransform logRt = output.rectTransform;

            // The log's original layout is saved once per clip session, so repeated Place calls
            // don't overwrite it with the clip-relative values set below.
            if (!_clipped)
            {
                _logParent = logRt.parent;
                _logAnchorMin = logRt.anchorMin;
                _logAnchorMax = logRt.anchorMax;
                _logPivot = logRt.pivot;
                _logPos = logRt.anchoredPosition;
                _logSize = logRt.sizeDelta;
                _clipped = true;
            }

            // The mask object is created once and reused until ReleaseClip or DropClip destroys
            // it; DropClip's cleanup finds it by this name.
            if (_clip == null)
            {
                var cgo = new GameObject("CyveTix_ChatClip", typeof(RectTransform))
                    { layer = panel.gameObject.layer };
                _clip = cgo.GetComponent<RectTransform>();
                cgo.AddComponent<RectMask2D>();
            }

            // As a sibling of the panel it adopts the skin scale. Under the panel it would shrink it again.
            _clip.SetParent(panel.parent, false);
            // Sharing the panel's anchors and pivot puts both anchoredPositions in the same space.
            // With a bottom-left pivot the mask spans from 52 above the panel's bottom to 8 below
            // its top, inset 8 on each side.
            _clip.anchorMin = panel.anchorMin;
            _clip.anchorMax = panel.anchorMax;
            _clip.pivot = panel.pivot;

            float top = 52f;
            _clip.anchoredPosition = panel.anchoredPosition + new Vector2(8f, top);
            _clip.sizeDelta = new Vector2(
                Mathf.Max(40f, panel.sizeDelta.x - 16f),
                Mathf.Max(20f, panel.sizeDelta.y - top - 8f));
                
            // Placed after the panel among its siblings, so the masked log draws over the panel.
            InFrontOf(_clip, panel);


            Chat chat = Chat.instance;
            if (chat != null && chat.m_input != null)
            {
                Transform inputParent = chat.m_input.transform;
                // An input box under the log, under the mask or directly under the panel is moved
                // to the chat window, keeping its world position, so the mask never clips it.
                if (inputParent.IsChildOf(logRt) || inputParent.IsChildOf(_clip)
                    || inputParent.parent == panel)
                {
                    Transform window = chat.m_chatWindow != null ? chat.m_chatWindow : panel.parent;
                    inputParent.SetParent(window, true);
                }
            }

            // The original text style is saved once so ReleaseClip can put it back.
            if (!_savedStyle)
            {
                _logOverflow = output.overflowMode;
                _logAlign = output.alignment;
                _savedStyle = true;
            }

            // Fill the clip area. Wide text still wraps.
            logRt.SetParent(_clip, false);
            logRt.anchorMin = Vector2.zero;
            logRt.anchorMax = Vector2.one;
            logRt.pivot = new Vector2(0f, 0f);
            logRt.offsetMin = Vector2.zero;
            logRt.offsetMax = Vector2.zero;

            // Bottom-left alignment with overflow keeps the newest lines at the bottom, so older
            // lines run past the top, where the mask cuts them off.
            output.textWrappingMode = TextWrappingModes.Normal;
            output.overflowMode = TextOverflowModes.Overflow;
            output.alignment = TextAlignmentOptions.BottomLeft;
            output.maskable = true; // Only element clipped to match the panel.

            // The mesh is rebuilt at once so the next frame does not draw the old layout.
            output.ForceMeshUpdate(true, true);
        }

        /// <summary> Last action before the canvases render, so vanilla animation cannot leave a clipped frame. </summary>
        private static void OnBeforeRender()
        {
            // It only acts after Place has run with the layout on and the chat shown.
            if (_rendering || !_touched || !UserOn() || Hidden()) return;

            Chat chat = Chat.instance;
            RectTransform panel = GetPanel();
            if (chat == null || panel == null) return;

            _rendering = true;
            try
            {
                // The clip style and input dock are applied again just before drawing, so changes
                // made to them during the frame are overridden; finally clears the guard even if a
                // call throws.
                if (_clipped && chat.m_output != null)
                {
                    chat.m_output.alignment = TextAlignmentOptions.BottomLeft;
                    chat.m_output.overflowMode = TextOverflowModes.Overflow;
                    chat.m_output.textWrappingMode = TextWrappingModes.Normal;
                    chat.m_output.ForceMeshUpdate(true, true);
                }

                if (_haveInput && chat.m_input != null
                    && chat.m_input.transform is RectTransform input)
                {
                    KeepInput(panel, input);
                }
            }
            finally
            {
                _rendering = false;
            }
        }

        // -- Input box -----------------------------------------------------------------

        private static void KeepInput(RectTransform panel, RectTransform input)
        {
            if (input == null || panel == null) return;

            Chat chat = Chat.instance;
            // The box is moved out of the panel or mask with its world position kept, so the mask
            // and the panel's own layout do not move it.
            if (input.parent == panel || (_clip != null && input.IsChildOf(_clip)))
            {
                Transform window = chat != null && chat.m_chatWindow != null ? chat.m_chatWindow : panel.parent;
                input.SetParent(window, true);
            }

            if (!input.gameObject.activeInHierarchy) return;

            // Dock the box inside the bottom of the panel.
            Vector3 bl = panel.TransformPoint(new Vector3(InputPad, InputPad, 0f));
            float w = Mathf.Max(40f, panel.rect.width - InputPad * 2f);
            FitBox(input, bl, w, InputH);
        }

        /// <summary> Put our rect in front of its parent's siblings without changing that order. </summary>
        private static void InFrontOf(RectTransform rt, RectTransform panel)
        {
            // Works only when both share a parent, and moves the rect only when it is at or before
            // the panel, so other siblings keep their order.
            if (rt == null || panel == null || rt.parent != panel.parent) return;

            int p = panel.GetSiblingIndex();
            if (rt.GetSiblingIndex() <= p) rt.SetSiblingIndex(p + 1);
        }

        private static void ReleaseClip(TMP_Text output)
        {
            // Parent, anchors, pivot, position and size saved by ClipLog are written back. The
            // parent is set without keeping world position, and the next lines replace the layout
            // anyway.
            if (!_clipped || output == null) return;

            RectTransform logRt = output.rectTransform;
            if (_logParent != null) logRt.SetParent(_logParent, false);
            logRt.anchorMin = _logAnchorMin;
            logRt.anchorMax = _logAnchorMax;
            logRt.pivot = _logPivot;
            logRt.anchoredPosition = _logPos;
            logRt.sizeDelta = _logSize;

            if (_savedStyle)
            {
                output.overflowMode = _logOverflow;
                output.alignment = _logAlign;
                _savedStyle = false;
            }

            // Clearing these lets the next clip save a fresh layout and style.
            _clipped = false;
            // Paging goes back to its unclipped step of 5.
            _clipLines = 0;
            RestoreVisible(Chat.instance);

            if (_clip != null)
            {
                // Destroy is deferred by Unity until the end of the frame, and the field is
                // cleared now so no later call reuses the object.
                UnityEngine.Object.Destroy(_clip.gameObject);
                _clip = null;
            }
        }

        /// <summary> Resize a rect without letting its pivot drift it sideways. </summary>
        private static void FitBox(RectTransform rt, Vector3 worldBL, float width, float height)
        {
            // Inactive rects are left alone. The size is set along the current anchors, then the
            // rect is shifted by the gap between its new and wanted bottom-left corners; gaps
            // under 0.1 units or a non-finite x are ignored.
            if (rt == null || !rt.gameObject.activeInHierarchy) return;

            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

            Vector3 nowBL = BottomLeft(rt);
            Vector3 d = worldBL - nowBL;
            if (d.sqrMagnitude > 0.01f && !float.IsNaN(d.x) && !float.IsInfinity(d.x))
            {
                rt.position += d;
            }
        }

        private static void RestoreVisible(Chat chat)
        {
            // _savedMax is cleared to -1 on every path, so the next clip records the cap again.
            if (_savedMax < 0 || _maxVisible == null || chat == null)
            {
                _savedMax = -1;
                return;
            }

            try
            {
                _maxVisible.SetValue(chat, _savedMax);
            }
            catch (Exception)
            {
            }

            _savedMax = -1;
        }

        /// <summary>
        /// Without a captured base the size is zero, sane is false and the panel is not written,
        /// leaving the skin's layout.
        /// </summary>
        private static void Restore()
        {
            Vector2 pos = _basePos;
            Vector2 size = _baseSize;
            bool sane = size.x >= MinEdge && size.y >= MinEdge;

            // Give the log back to the skin's own window before dropping ours.
            Chat chat = Chat.instance;
            // The log and input are returned to the chat window with their world positions kept,
            // before the clip that may hold them is destroyed.
            Transform window = chat != null ? chat.m_chatWindow : null;
            if (chat != null && chat.m_output != null && window != null
                && chat.m_output.rectTransform.parent != window)
            {
                chat.m_output.rectTransform.SetParent(window, true);
            }

            if (chat != null && chat.m_input != null
                && chat.m_input.transform is RectTransform input)
            {
                if (window != null && input.parent != window) input.SetParent(window, true);
            }

            if (chat != null && chat.m_output != null) ReleaseClip(chat.m_output);
            DropClip(chat);

            // Cleared again around Detach and Attach so the re-attach lays out from scratch, and
            // DropClip runs again so no mask remains under the re-attached window.
            ClearFitCache();

            // Available skin API, if present.
            if (chat != null && _detach != null && _attach != null)
            {
                try
                {
                    _detach.Invoke(null, null);
                    ClearFitCache();
                    _attach.Invoke(null, new object[] { chat });
                    DropClip(chat);
                    ClearFitCache();
                }
                catch (Exception)
                {
                }
            }

            if (sane)
            {
                WriteTgt(pos, size);
                RectTransform panel = GetPanel();
                if (panel != null) { panel.anchoredPosition = pos; panel.sizeDelta = size; }
            }

            // With _haveBase and _stable cleared, turning the layout on again needs a new capture
            // and three more stable checks.
            _haveBase = false;
            _haveInput = false;
            _touched = false;
            _lastOffset = Vector2.zero;
            _lastDelta = Vector2.zero;
            _idleRestored = true;
            _stable = 0;
        }

        /// <summary> Put the log back under the chat window and drop the clip from the hierarchy. </summary>
        private static void DropClip(Chat chat)
        {
            Transform window = chat != null ? chat.m_chatWindow : null;
            if (chat != null && chat.m_output != null)
            {
                RectTransform logRt = chat.m_output.rectTransform;
                // The log leaves the mask before it is destroyed, or it would be destroyed with
                // it; without a chat window it goes to the mask's own parent.
                if (_clip != null && logRt.parent == _clip)
                    logRt.SetParent(window != null ? window : logRt.parent.parent, true);
            }

            if (_clip != null)
            {
                UnityEngine.Object.Destroy(_clip.gameObject);
                _clip = null;
            }
            _clipped = false;

            // A clip left parented by an earlier build is still below the live window.
            if (window == null) return;
            // Moving children to the window appends them at its end, so counting down from the
            // original last index never visits them again.
            for (int i = window.childCount - 1; i >= 0; i--)
            {
                Transform child = window.GetChild(i);
                if (child == null || child.name != "CyveTix_ChatClip") continue;
                while (child.childCount > 0) child.GetChild(0).SetParent(window, true);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// A missing field throws, which is caught, and the defaults are returned with false.
        /// </summary>
        private static bool ReadTgt(out Vector2 pos, out Vector2 size)
        {
            pos = default(Vector2);
            size = default(Vector2);
            try
            {
                pos = (Vector2)_tgtPos.GetValue(null);
                size = (Vector2)_tgtSize.GetValue(null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Drop the skin static cache so the next Fit recomputes from its target.
        /// </summary>
        private static void ClearFitCache()
        {
            // Each cache field is reset on its own, and a missing one is skipped.
            try
            {
                if (_fitText != null) _fitText.SetValue(null, null);
                if (_fitWin != null) _fitWin.SetValue(null, new Vector2(-1f, -1f));
                if (_fitScreen != null) _fitScreen.SetValue(null, -1f);
                if (_shift != null) _shift.SetValue(null, Vector2.zero);
            }
            catch (Exception)
            {
            }
        }

        internal static RectTransform GetPanel()
        {
            try
            {
                // A missing field throws, which is caught and returned as null, so callers only
                // need a null check.
                return _panelField.GetValue(null) as RectTransform;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Vector3 BottomLeft(RectTransform rt)
        {
            // The first world corner is the bottom-left one.
            rt.GetWorldCorners(Corners);
            return Corners[0];
        }

        private static void WriteTgt(Vector2 pos, Vector2 size)
        {
            // Target and current values are written together with the snap flag, so the skin has
            // nothing to animate between. A failure stops at that field and the later writes are
            // skipped.
            try
            {
                _tgtPos.SetValue(null, pos);
                _tgtSize.SetValue(null, size);
                _curPos.SetValue(null, pos);
                _curSize.SetValue(null, size);
                _snapNext.SetValue(null, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
