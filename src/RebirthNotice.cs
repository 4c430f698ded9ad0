/*
 * Makes a SkillsReworked rebirth or prestige result visible to the player, in chat, as a center
 * message or in a refusal dialog. The Execute postfix captures the flow's result into two static
 * fields, which both flows share. The confirm-handler postfix then reads those fields and delivers
 * the text. Deliver never clears the fields, so a confirm call with no new Execute delivers the
 * text from the last run.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyveTix
{
    /// <summary>
    /// SkillsReworked rebirth/prestige result delivery. The core mod has already checked the
    /// gates and applied state; this only makes the result visible:
    /// chat always, a center message on success, and the existing SkillUiController dialog
    /// when the rebirth was refused.
    /// </summary>
    internal static class RebirthNotice
    {
        /// <summary>
        /// Joined notification messages from the last Execute. It is null when there were none, and
        /// Deliver then does nothing.
        /// </summary>
        private static string _text;
        private static bool _ok;

        public static void Apply(Harmony harmony)
        {
            Type flow = ModTypes.Find("SkillsReworked", "SkillsReworked.Systems.Rebirth.RebirthFlow");
            Type ctrl = ModTypes.Find("SkillsReworked", "SkillsReworked.UI.SkillPanel.SkillUiController");
            MethodInfo execute = flow == null ? null : AccessTools.Method(flow, "Execute");
            MethodInfo confirm = ctrl == null ? null : AccessTools.Method(ctrl, "OnRebirthConfirm");
            if (execute == null || confirm == null)
                return;

            harmony.Patch(execute, postfix: new HarmonyMethod(typeof(RebirthNotice), nameof(Remember)));
            harmony.Patch(confirm, postfix: new HarmonyMethod(typeof(RebirthNotice), nameof(AfterRebirth)));

            Type prestigeFlow = ModTypes.Find("SkillsReworked", "SkillsReworked.Systems.Prestige.PrestigeFlow");
            MethodInfo prestigeExecute = prestigeFlow == null ? null : AccessTools.Method(prestigeFlow, "Execute");
            // ctrl is non-null here: the early return above leaves whenever confirm, and so ctrl,
            // did not resolve.
            MethodInfo prestigeConfirm = AccessTools.Method(ctrl, "OnPrestigeConfirm");
            if (prestigeExecute != null && prestigeConfirm != null)
            {
                harmony.Patch(prestigeExecute, postfix: new HarmonyMethod(typeof(RebirthNotice), nameof(Remember)));
                harmony.Patch(prestigeConfirm, postfix: new HarmonyMethod(typeof(RebirthNotice), nameof(AfterPrestige)));
            }
        }

        /// <summary>
        /// Reads the Execute return value by reflection. Success must be a bool property that is
        /// true, and Notifications any IEnumerable whose items have a string Message. For example,
        /// messages "A", "" and "B" give "A\nB".
        /// </summary>
        private static void Remember(object __result)
        {
            // Both fields are reset first, so a null or malformed result leaves nothing to
            // deliver.
            _ok = false;
            _text = null;
            if (__result == null) return;

            PropertyInfo success = __result.GetType().GetProperty("Success");
            // A missing Success property or a non-bool value counts as a refusal.
            _ok = success != null && success.GetValue(__result, null) is bool b && b;
            PropertyInfo notes = __result.GetType().GetProperty("Notifications");
            IEnumerable list = notes == null ? null : notes.GetValue(__result, null) as IEnumerable;
            if (list == null) return;

            StringBuilder sb = new StringBuilder();
            foreach (object item in list)
            {
                string msg = item.GetType().GetProperty("Message")?.GetValue(item, null) as string;
                if (string.IsNullOrEmpty(msg)) continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(msg);
            }
            _text = sb.Length == 0 ? null : sb.ToString();
        }

        private static void AfterRebirth()
        {
            Deliver("_rebirthDialogRoot");
        }

        private static void AfterPrestige()
        {
            Deliver("_prestigeDialogRoot");
        }

        private static void Deliver(string rootField)
        {
            if (string.IsNullOrEmpty(_text)) return;
            // On success the text goes to chat and the center HUD, and no dialog is opened.
            if (_ok)
            {
                ToChat(_text);
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, _text, 0, null, true, true);
                return;
            }

            Type ctrl = ModTypes.Find("SkillsReworked", "SkillsReworked.UI.SkillPanel.SkillUiController");
            FieldInfo f = ctrl == null ? null : AccessTools.Field(ctrl, rootField);
            // The dialog root is read as a static field; if it is absent or not a GameObject, the
            // refusal text goes only to chat.
            GameObject root = f == null ? null : f.GetValue(null) as GameObject;
            if (root == null)
            {
                ToChat(_text);
                return;
            }
            SetDialogLabel(root, _text);
            root.SetActive(true);
            ToChat(_text);
        }

        private static void SetDialogLabel(GameObject root, string text)
        {
            // A legacy Text component anywhere under the root, inactive ones included, wins; TMP
            // text is used only when none exists.
            UnityEngine.UI.Text ut = root.GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (ut != null)
            {
                ut.text = text;
                return;
            }
            TMPro.TMP_Text tmp = root.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (tmp != null)
                tmp.text = text;
        }

        private static void ToChat(string text)
        {
            Chat c = Chat.instance;
            if (c == null) return;
            // Chat's private m_hideTimer is zeroed by reflection before the line is added; if the
            // field is not found, the line is still added.
            FieldInfo f = AccessTools.Field(typeof(Chat), "m_hideTimer");
            if (f != null)
                f.SetValue(c, 0f);
            c.AddString(text);
        }
    }
}
