using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CyveTix
{
    /// <summary>
    /// Opens the chat input with "/s " filled in when shouting is the default. It also records
    /// whether the last message used say or shout.
    /// </summary>
    internal static class ChatPrefix
    {
        private const string LastChannelKey = "examplemod.CyveTix.ChatLastChannel";
        private const string ShoutPrefix = "/s ";
        private const string ShoutValue = "s";
        private const string SayValue = "say";

        /// <summary>
        /// Vanilla lets the game handle the input. Swallow stops the game's input handling.
        /// </summary>
        public enum RouteAction
        {
            Vanilla,
            Swallow
        }

        public struct RouteResult
        {
            public RouteAction Action;
            /// <summary>
            /// A null value leaves the remembered channel alone. true means shout and false means
            /// say.
            /// </summary>
            public bool? Remember;

            public override string ToString()
            {
                string remember = !Remember.HasValue ? "-" : Remember.Value ? "shout" : SayValue;
                return Action.ToString() + " remember=" + remember;
            }
        }

        private static string _lastChannel;
        private static bool _lastChannelRead;
        private static bool _open;
        private static string _prefilled;
        private static bool _selectOff;
        private static bool _justSent;

        public static void Apply(Harmony harmony)
        {
            MethodInfo inputText = AccessTools.Method(typeof(Chat), "InputText");
            if (inputText == null)
            {
                return;
            }
            harmony.Patch(inputText, prefix: new HarmonyMethod(typeof(ChatPrefix), "InputTextPrefix"));
        }

        /// <summary>
        /// Runs every frame. It fills the input on the frame the input opens, and again on the
        /// frame after a shout is sent while the input is still open.
        /// </summary>
        public static void Tick()
        {
            Chat chat = Chat.instance;
            if (chat == null || chat.m_input == null)
            {
                _open = false;
                return;
            }
            if (!Enabled())
            {
                _open = false;
                _prefilled = null;
                _justSent = false;
                return;
            }
            // Turned off once so that focusing the input does not select the filled-in "/s ",
            // which the next key press would otherwise replace.
            if (!_selectOff)
            {
                _selectOff = true;
                try
                {
                    chat.m_input.onFocusSelectAll = false;
                }
                catch (Exception)
                {
                }
            }

            bool active;
            try
            {
                active = chat.m_input.gameObject != null && chat.m_input.gameObject.activeInHierarchy;
            }
            catch (Exception)
            {
                active = false;
            }

            // The input is filled only if it is empty, so text already typed is never overwritten.
            if ((active && !_open) || (active && _justSent))
            {
                _justSent = false;
                _prefilled = Prefill(true, UsesShout(), SafeText(chat));
                if (_prefilled != null)
                {
                    try
                    {
                        chat.m_input.text = _prefilled;
                        // The caret is placed after the prefix so typing continues the command.
                        chat.m_input.caretPosition = _prefilled.Length;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            if (!active)
            {
                _prefilled = null;
                _justSent = false;
            }
            _open = active;

            SyncChatterPlaceholder();
        }

        /// <summary>
        /// Harmony prefix on Chat.InputText. Returning false skips the game's handling of the
        /// input.
        /// </summary>
        private static bool InputTextPrefix(Chat __instance)
        {
            if (__instance == null || __instance.m_input == null)
            {
                return true;
            }

            RouteResult result = Submit(SafeText(__instance), Enabled(), ChatterPrefix(), _prefilled);
            if (result.Remember.HasValue)
            {
                Remember(result.Remember.Value);
            }
            if (result.Remember == true)
            {
                _justSent = true;
            }
            return result.Action != RouteAction.Swallow;
        }

        /// <summary>
        /// Returns "/s " only when enabled, when shouting is the channel to use, and when the input
        /// is empty. Otherwise it returns null.
        /// </summary>
        public static string Prefill(bool enabled, bool usesShout, string currentText)
        {
            if (!enabled || !usesShout || !string.IsNullOrEmpty(currentText))
            {
                return null;
            }
            return ShoutPrefix;
        }

        /// <summary>
        /// Decides whether the game handles the input, and which channel to remember.
        /// </summary>
        public static RouteResult Submit(string text, bool enabled, string chatterPrefix, string prefill)
        {
            RouteResult pass = new RouteResult { Action = RouteAction.Vanilla, Remember = null };
            if (!enabled || string.IsNullOrEmpty(text))
            {
                return pass;
            }

            // Input that is still exactly the filled-in "/s " is swallowed, so an empty shout is
            // never sent.
            if (text == prefill)
            {
                return new RouteResult { Action = RouteAction.Swallow, Remember = true };
            }

            if (text[0] != '/')
            {
                // Plain text counts as a shout only when the other chat mod's prefix is "s ".
                return new RouteResult { Action = RouteAction.Vanilla, Remember = chatterPrefix == "s " };
            }

            string body = text.Substring(1);
            string token = FirstToken(body);
            string command = token.ToLowerInvariant();
            // rest keeps its leading space. "/S  hi" gives the command "s" and the rest "  hi".
            string rest = body.Substring(token.Length);

            if (command == ShoutValue)
            {
                // A shout with no text after trimming is swallowed but still remembered as a
                // shout.
                if (rest.Trim().Length == 0)
                {
                    return new RouteResult { Action = RouteAction.Swallow, Remember = true };
                }
                return new RouteResult { Action = RouteAction.Vanilla, Remember = true };
            }
            if (command == SayValue)
            {
                return new RouteResult { Action = RouteAction.Vanilla, Remember = false };
            }
            if (command == "shout")
            {
                return new RouteResult { Action = RouteAction.Vanilla, Remember = true };
            }
            // Other commands pass through and leave the remembered channel unchanged.
            return pass;
        }

        private static string FirstToken(string s)
        {
            int space = s.IndexOf(' ');
            if (space >= 0)
            {
                return s.Substring(0, space);
            }
            return s;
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

        private static bool Enabled()
        {
            return CyveTixPlugin.ChatSettingsOn()
                && CyveTixPlugin.DefaultToShout != null
                && CyveTixPlugin.DefaultToShout.Value;
        }

        private static bool RememberLastUsedOn()
        {
            return CyveTixPlugin.ChatSettingsOn()
                && CyveTixPlugin.RememberLastUsed != null
                && CyveTixPlugin.RememberLastUsed.Value;
        }

        private static bool UsesShout()
        {
            // Shout is the default unless remembering is on and the last channel was say.
            return !RememberLastUsedOn() || LastChannel() != SayValue;
        }

        /// <summary>
        /// Reads the saved channel once. Any value other than "s" or "say" is ignored, and the
        /// result is then null.
        /// </summary>
        private static string LastChannel()
        {
            if (_lastChannelRead)
            {
                return _lastChannel;
            }
            _lastChannelRead = true;
            try
            {
                string value = PlatformPrefs.GetString(LastChannelKey, string.Empty);
                if (value == ShoutValue || value == SayValue)
                {
                    _lastChannel = value;
                }
            }
            catch (Exception)
            {
            }
            return _lastChannel;
        }

        private static void Remember(bool shout)
        {
            string channel = shout ? ShoutValue : SayValue;
            // Stores and saves only when the channel changes, so prefs are not written on every
            // message.
            bool newValue = !string.Equals(LastChannel(), channel, StringComparison.Ordinal);
            if (newValue)
            {
                _lastChannel = channel;
                _lastChannelRead = true;
            }
            if (RememberLastUsedOn() && newValue)
            {
                try
                {
                    PlatformPrefs.SetString(LastChannelKey, channel);
                    PlatformPrefs.Save();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Reads the other chat mod's input prefix by reflection. The result is null when that mod
        /// or its property is absent.
        /// </summary>
        private static string ChatterPrefix()
        {
            Type utils = ModTypes.Find("Chatter", "Chatter.ChatTextInputUtils");
            PropertyInfo property = utils == null ? null : AccessTools.Property(utils, "ChatTextInputPrefix");
            if (property == null)
            {
                return null;
            }
            try
            {
                return property.GetValue(null, null) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the other chat mod's placeholder in line with the channel the input will use. It
        /// does nothing if that mod is not loaded.
        /// </summary>
        private static void SyncChatterPlaceholder()
        {
            Type controller = ModTypes.Find("Chatter", "Chatter.ChatPanelController");
            PropertyInfo panelProperty = controller == null ? null : AccessTools.Property(controller, "ChatPanel");
            object panel;
            try
            {
                panel = panelProperty == null ? null : panelProperty.GetValue(null, null);
            }
            catch (Exception)
            {
                return;
            }
            if (panel == null)
            {
                return;
            }

            Type utils = ModTypes.Find("Chatter", "Chatter.ChatTextInputUtils");
            MethodInfo setter = utils == null ? null : AccessTools.Method(utils, "SetChatTextInputPrefix", new Type[] { panel.GetType(), typeof(Talker.Type) });
            if (setter == null)
            {
                return;
            }
            try
            {
                Talker.Type type = UsesShout() ? Talker.Type.Shout : Talker.Type.Normal;
                setter.Invoke(null, new object[] { panel, type });
            }
            catch (Exception)
            {
            }
        }
    }
}
