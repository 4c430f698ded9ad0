using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CyveTix
{
    // This client's own default chat channel. When chat opens empty, the input field is
    // pre-filled with the shout prefix "/s " unless the remembered channel is say. A Prefix on
    // Chat.InputText routes each submit: a submit that is exactly the pre-fill is swallowed,
    // channel commands (/s, /shout, /say) update the remembered channel, and everything else
    // runs the original method unchanged. With All Chat Shout on, every non-command message is
    // rewritten to shout instead. The remembered channel is kept in PlayerPrefs when Remember
    // Last Used is on. If the Chatter mod is present, its input prefix is read and its
    // placeholder channel kept in sync by reflection.
    internal static class ChatPrefix
    {
        /// <summary>
        /// Vanilla lets the original Chat.InputText run; Swallow makes the prefix return false, so
        /// the original is skipped and nothing is sent.
        /// </summary>
        public enum RouteAction
        {
            Vanilla,
            Swallow,
        }

        public struct RouteResult
        {
            public RouteAction Action;
            /// <summary>
            /// Null leaves the remembered channel as it is; true records shout and false records
            /// say.
            /// </summary>
            public bool? Remember;

            public override string ToString()
            {
                string r = Remember.HasValue ? (Remember.Value ? "shout" : "say") : "-";
                return Action + " remember=" + r;
            }
        }

        /// <summary>
        /// Changing this key drops any channel already stored under the old one.
        /// </summary>
        private const string LastChannelKey = "pelsavex.CyveTix.ChatLastChannel";
        private const string ShoutPrefix = "/s ";
        /// <summary>
        /// Chatter's shout prefix has no slash, and it is compared against the value read from
        /// Chatter by reflection.
        /// </summary>
        private const string ChatterShoutPrefix = "s ";
        private const string ShoutValue = "s";
        private const string SayValue = "say";

        // Last channel this mod saw the player use at a submit ("s" or "say");
        // _lastChannelRead guards the lazy first read from PlayerPrefs so a value already
        // stored at startup is honored.
        private static string _lastChannel;
        private static bool _lastChannelRead;

        // True while the chat input was open at the last Tick.
        private static bool _open;

        // Exact text this mod last wrote into the input field as pre-fill, null otherwise.
        // Set when Tick opens the chat, compared at the next submit, and cleared when the chat
        // closes.
        private static string _prefilled;

        // Set when a channel command remembered shout at submit, so the next Tick re-applies
        // the pre-fill while the chat stays open; cleared on close.
        private static bool _justSent;

        // Set once the input field's select-all-on-focus has been switched off.
        private static bool _selectOff;

        /// <summary>
        /// When the method is not found, no submit routing happens, but Tick still pre-fills.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            MethodInfo target = AccessTools.Method(typeof(Chat), "InputText");
            if (target == null)
            {
                return;
            }
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(ChatPrefix), nameof(InputTextPrefix)));
        }

        // Per frame: turns off select-all on focus once, pre-fills the shout prefix when the
        // chat input opens (or re-opens after a remembered shout), clears the pending pre-fill
        // when it closes, and keeps Chatter's placeholder channel in sync.
        public static void Tick()
        {
            Chat chat = Chat.instance;
            // Clearing _open makes the next chat that appears count as a fresh open.
            if (chat == null || chat.m_input == null)
            {
                _open = false;
                return;
            }
            // Clearing the pending state means that re-enabling the option cannot swallow a stale
            // pre-fill or re-fill from an old send.
            if (!Enabled())
            {
                _open = false;
                _prefilled = null;
                _justSent = false;
                return;
            }
            if (!_selectOff)
            {
                // The flag is set before the try, so a throwing setter is not retried every frame.
                _selectOff = true;
                try
                {
                    // With select-all on focus, the pre-filled "/s " would be selected and
                    // replaced by the first keystroke.
                    chat.m_input.onFocusSelectAll = false;
                }
                catch (Exception)
                {
                }
            }
            bool open;
            try
            {
                open = chat.m_input.gameObject != null && chat.m_input.gameObject.activeInHierarchy;
            }
            catch (Exception)
            {
                open = false;
            }
            // This is edge-triggered on closed to open, so text in a chat that is held open is not
            // overwritten every frame; _justSent is the one exception.
            if ((open && !_open) || (open && _justSent))
            {
                // Fresh open, or still open right after a remembered shout. All Chat Shout
                // already forces shout on every message, so no pre-fill is written then.
                if (!AllChatShoutOn())
                {
                    _justSent = false;
                    // Enabled() was already checked above, hence true. Pre-fill happens only when
                    // the field is empty, so typed text is never replaced.
                    _prefilled = Prefill(true, UsesShout(), SafeText(chat));
                    if (_prefilled != null)
                    {
                        try
                        {
                            chat.m_input.text = _prefilled;
                            // The caret goes after the prefix, so for "/s " it is at 3 and typing
                            // continues the message.
                            chat.m_input.caretPosition = _prefilled.Length;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            if (!open)
            {
                // This keeps an old pre-fill from matching a submit made in a later session.
                _prefilled = null;
                _justSent = false;
            }
            _open = open;
            SyncChatterPlaceholder();
        }

        /// <summary>
        /// This is a Harmony prefix, and returning false skips the original InputText.
        /// </summary>
        private static bool InputTextPrefix(Chat __instance)
        {
            if (__instance == null || __instance.m_input == null)
            {
                return true;
            }
            string text = SafeText(__instance);
            // All Chat Shout overrides everything below: the field text is rewritten by
            // ShoutAll and the original method then runs on it.
            if (AllChatShoutOn())
            {
                string adjusted = ShoutAll(text, ChatterPrefix());
                if (!string.Equals(adjusted, text, StringComparison.Ordinal))
                {
                    try
                    {
                        __instance.m_input.text = adjusted;
                    }
                    catch (Exception)
                    {
                    }
                }
                return true;
            }
            RouteResult route = Submit(text, Enabled(), ChatterPrefix(), _prefilled);
            if (route.Action == RouteAction.Swallow)
            {
                if (route.Remember.HasValue)
                {
                    Remember(route.Remember.Value);
                }
                return false;
            }

            // Slash commands other than /s, /shout, /say and /w pass straight to the original and
            // never change the remembered channel.
            if (!IsChatCommand(text))
            {
                return true;
            }

            if (route.Remember.HasValue)
            {
                Remember(route.Remember.Value);
                if (route.Remember.Value)
                {
                    // This is set only for shout, so the next Tick writes "/s " back into the
                    // still-open input.
                    _justSent = true;
                }
            }
            return true;
        }

        // All Chat Shout's pure core: slash commands and empty text are left as they are;
        // when Chatter's input prefix is its shout prefix the text is left alone too;
        // everything else gets the "/s " prefix.
        public static string ShoutAll(string text, string chatterPrefix)
        {
            // Commands are left alone, so "/say hi" never becomes "/s /say hi".
            if (string.IsNullOrEmpty(text) || text[0] == '/')
            {
                return text;
            }

            // Chatter is already in shout mode, so adding "/s " would double the channel prefix.
            if (chatterPrefix == ChatterShoutPrefix)
            {
                return text;
            }

            // Example: "hello" becomes "/s hello".
            return ShoutPrefix + text;
        }

        // Pure helper: the exact input-field pre-fill this mod would write when the current
        // text is still empty and this mod prefers shout ("/s "), null otherwise.
        public static string Prefill(bool enabled, bool usesShout, string currentText)
        {
            if (!enabled || !usesShout || !string.IsNullOrEmpty(currentText))
            {
                return null;
            }
            return ShoutPrefix;
        }

        // Pure submit routing: exported for tests, with bool enabled mirroring config so the mod
        // provably matches vanilla when disabled.
        public static RouteResult Submit(string text, bool enabled, string chatterPrefix, string prefill)
        {
            RouteResult vanilla = new RouteResult { Action = RouteAction.Vanilla, Remember = null };
            if (!enabled || string.IsNullOrEmpty(text))
            {
                return vanilla;
            }
            // This is an exact match, so submitting the untouched "/s " is dropped while still
            // remembering shout. A null prefill never matches, because the text here is not empty.
            if (text == prefill)
            {
                return new RouteResult { Action = RouteAction.Swallow, Remember = true };
            }
            // Plain text remembers shout only while Chatter's prefix is "s ". With Chatter absent
            // the prefix is null, so say is remembered.
            if (text[0] != '/')
            {
                bool chatterSends = chatterPrefix == ChatterShoutPrefix;
                return new RouteResult { Action = RouteAction.Vanilla, Remember = chatterSends };
            }
            string rest = text.Substring(1);
            string first = FirstToken(rest);
            // The token is case-insensitive, so "/S hi" routes like "/s hi".
            string low = first.ToLowerInvariant();
            string post = rest.Substring(first.Length);
            if (low == ShoutValue)
            {
                // A bare "/s" or "/s   " is not sent, but shout is still remembered.
                if (post.Trim().Length == 0)
                {
                    return new RouteResult { Action = RouteAction.Swallow, Remember = true };
                }
                return new RouteResult { Action = RouteAction.Vanilla, Remember = true };
            }
            if (low == SayValue)
            {
                return new RouteResult { Action = RouteAction.Vanilla, Remember = false };
            }
            if (low == "shout")
            {
                return new RouteResult { Action = RouteAction.Vanilla, Remember = true };
            }
            // Any other command, /w included, runs unchanged with nothing remembered.
            return vanilla;
        }

        // Pure token extraction: the token a submit names, up to the first space.
        private static string FirstToken(string s)
        {
            // Only a space ends the token; with no space the whole rest is the token, so "/s"
            // gives "s".
            int i = s.IndexOf(' ');
            return i >= 0 ? s.Substring(0, i) : s;
        }

        // True for text that is not a slash command, and for the channel commands
        // /s, /shout, /say and /w.
        private static bool IsChatCommand(string text)
        {
            if (string.IsNullOrEmpty(text) || text[0] != '/')
            {
                return true;
            }
            string cmd = FirstToken(text.Substring(1)).ToLowerInvariant();
            return cmd == ShoutValue || cmd == "shout" || cmd == SayValue || cmd == "w";
        }

        private static string SafeText(Chat chat)
        {
            try
            {
                return chat.m_input.text;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // DefaultToShout's switch, false while chat settings are off or the entry is missing.
        private static bool Enabled()
        {
            return CyveTixPlugin.ChatSettingsOn()
                && CyveTixPlugin.DefaultToShout != null && CyveTixPlugin.DefaultToShout.Value;
        }

        // AllChatShout's switch, same guard as Enabled().
        private static bool AllChatShoutOn()
        {
            return CyveTixPlugin.ChatSettingsOn()
                && CyveTixPlugin.AllChatShout != null && CyveTixPlugin.AllChatShout.Value;
        }

        // RememberLastUsed's switch, same guard as Enabled().
        private static bool RememberLastUsedOn()
        {
            return CyveTixPlugin.ChatSettingsOn()
                && CyveTixPlugin.RememberLastUsed != null && CyveTixPlugin.RememberLastUsed.Value;
        }

        // Shout is the default unless Remember Last Used is on and the remembered channel is
        // say; All Chat Shout always counts as shout.
        private static bool UsesShout()
        {
            // A channel that was never stored (null) counts as shout.
            return AllChatShoutOn() || !RememberLastUsedOn() || LastChannel() != SayValue;
        }

        // The remembered channel, read lazily from PlayerPrefs the first time anything asks.
        private static string LastChannel()
        {
            if (_lastChannelRead)
            {
                return _lastChannel;
            }
            // The read flag is set before the try, so a failing read is not retried on every call.
            _lastChannelRead = true;
            try
            {
                string v = PlatformPrefs.GetString(LastChannelKey, string.Empty);
                // Only "s" or "say" is accepted; any other stored value leaves the channel null,
                // which counts as shout.
                if (v == ShoutValue || v == SayValue)
                {
                    _lastChannel = v;
                }
            }
            catch (Exception)
            {
            }
            return _lastChannel;
        }

        private static void Remember(bool shout)
        {
            string value = shout ? ShoutValue : SayValue;
            bool changed = !string.Equals(LastChannel(), value, StringComparison.Ordinal);
            if (changed)
            {
                _lastChannel = value;
                // Marking the value as read keeps a later LastChannel() from replacing this
                // in-memory value with the stored one.
                _lastChannelRead = true;
            }

            // Only persist a real change, and only while Remember Last Used is on; the
            // in-memory value above updates regardless.
            if (RememberLastUsedOn() && changed)
            {
                try
                {
                    PlatformPrefs.SetString(LastChannelKey, value);
                    PlatformPrefs.Save();
                }
                catch (Exception)
                {
                    // A prefs write failure must not take down the submit path.
                }
            }
        }

        /// <summary>
        /// This returns null when Chatter or the property is absent or the getter throws, and null
        /// never equals the shout prefix.
        /// </summary>
        private static string ChatterPrefix()
        {
            Type tu = ModTypes.Find("Chatter", "Chatter.ChatTextInputUtils");
            PropertyInfo ptext = tu == null ? null : AccessTools.Property(tu, "ChatTextInputPrefix");
            if (ptext == null)
            {
                return null;
            }
            try
            {
                return ptext.GetValue(null, null) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void SyncChatterPlaceholder()
        {
            Type panelType = ModTypes.Find("Chatter", "Chatter.ChatPanelController");
            PropertyInfo pPanel = panelType == null ? null : AccessTools.Property(panelType, "ChatPanel");
            object panel;
            try
            {
                panel = pPanel == null ? null : pPanel.GetValue(null, null);
            }
            catch (Exception)
            {
                return;
            }
            if (panel == null)
            {
                return;
            }
            Type tu = ModTypes.Find("Chatter", "Chatter.ChatTextInputUtils");
            MethodInfo mSet = tu == null
                ? null
                : AccessTools.Method(tu, "SetChatTextInputPrefix", new Type[] { panel.GetType(), typeof(Talker.Type) });
            if (mSet == null)
            {
                return;
            }
            try
            {
                // Chatter's placeholder follows the same shout-or-say choice that the pre-fill
                // uses.
                Talker.Type mode = UsesShout() ? Talker.Type.Shout : Talker.Type.Normal;
                mSet.Invoke(null, new object[] { panel, mode });
            }
            catch (Exception)
            {
            }
        }
    }
}
