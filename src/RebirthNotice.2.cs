using HarmonyLib;
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CyveTix
{
    // Показывает итог перерождения и престижа из SkillsReworked. Логика SkillsReworked
    // не меняется: результат Execute запоминается, а после подтверждения в панели навыков
    // его сообщения доставляются игроку:
    //   * при успехе                - в чат и в центр экрана;
    //   * при неудаче               - в текст диалога подтверждения и в чат.
    internal static class RebirthNotice
    {
        /// <summary>
        /// Shared by both flows: each Execute postfix overwrites these, and the next confirm
        /// postfix reads whatever was stored last.
        /// </summary>
        private static string _text;
        private static bool _ok;

        public static void Apply(Harmony harmony)
        {
            Type flow = AccessTools.TypeByName("SkillsReworked.Systems.Rebirth.RebirthFlow");
            Type ui = AccessTools.TypeByName("SkillsReworked.UI.SkillPanel.SkillUiController");
            MethodInfo ma = flow == null ? null : AccessTools.Method(flow, "Execute");
            MethodInfo mb = ui == null ? null : AccessTools.Method(ui, "OnRebirthConfirm");
            // If either rebirth hook is missing, nothing is patched, prestige included.
            if (ma == null || mb == null) return;

            // Execute возвращает результат, поэтому он забирается прямо здесь.
            harmony.Patch(ma, postfix: new HarmonyMethod(typeof(RebirthNotice), nameof(Remember)));
            harmony.Patch(mb, postfix: new HarmonyMethod(typeof(RebirthNotice), nameof(AfterRebirth)));

            // Престиж, если он есть, доставляется тем же путём.
            Type flowP = AccessTools.TypeByName("SkillsReworked.Systems.Prestige.PrestigeFlow");
            MethodInfo pa = flowP == null ? null : AccessTools.Method(flowP, "Execute");
            // ui cannot be null here, because the return above covers that case.
            MethodInfo pb = AccessTools.Method(ui, "OnPrestigeConfirm");
            if (pa != null && pb != null)
            {
                harmony.Patch(pa, postfix: new HarmonyMethod(typeof(RebirthNotice), nameof(Remember)));
                harmony.Patch(pb, postfix: new HarmonyMethod(typeof(RebirthNotice), nameof(AfterPrestige)));
            }
        }

        private static void Remember(object __result)
        {
            // Cleared before the null check so an earlier result is never delivered a second time.
            _ok   = false;
            _text = null;
            if (__result == null) return;

            PropertyInfo sc = __result.GetType().GetProperty("Success");
            // Counts as success only when Success exists and is a bool true.
            _ok = sc != null && sc.GetValue(__result, null) is bool b && b;

            PropertyInfo np = __result.GetType().GetProperty("Notifications");
            System.Collections.IEnumerable items = np == null ? null : np.GetValue(__result, null) as System.Collections.IEnumerable;
            if (items == null) return;
            StringBuilder sb = new StringBuilder();
            foreach (object n in items)
            {
                PropertyInfo mp = n.GetType().GetProperty("Message");
                string m = mp == null ? null : mp.GetValue(n, null) as string;
                if (string.IsNullOrEmpty(m)) continue;
                // Messages "A", "" and "B" become "A\nB", and empty ones are skipped.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(m);
            }
            // No messages gives null, and Deliver then shows nothing.
            _text = sb.Length == 0 ? null : sb.ToString();
        }

        private static void AfterRebirth() { Deliver("_rebirthDialogRoot"); }
        private static void AfterPrestige() { Deliver("_prestigeDialogRoot"); }

        private static void Deliver(String rootField)
        {
            if (string.IsNullOrEmpty(_text)) return;

            if (_ok)
            {
                // Успех: в чат и в центр экрана.
                ToChat(_text);
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, _text, 0, null, true, true);
                return;
            }

            Type ui = AccessTools.TypeByName("SkillsReworked.UI.SkillPanel.SkillUiController");
            FieldInfo root = ui == null ? null : AccessTools.Field(ui, rootField);
            // The dialog root is read as a static field.
            GameObject go = root == null ? null : root.GetValue(null) as GameObject;
            // Without the dialog, the failure text still goes to chat.
            if (go == null) { ToChat(_text); return; }

            // Inactive children are searched because the dialog may be hidden. The first legacy
            // Text wins over any TMP_Text.
            UnityEngine.UI.Text txt = go.GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (txt != null) txt.text = _text;
            else
            {
                TMPro.TMP_Text tmp = go.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (tmp != null) tmp.text = _text;
            }
            go.SetActive(true);
            ToChat(_text);
        }

        private static void ToChat(String text)
        {
            Chat chat = Chat.instance;
            if (chat == null) return;
            // Сброс таймера скрытия, чтобы окно чата показалось с новым сообщением.
            FieldInfo ht = AccessTools.Field(typeof(Chat), "m_hideTimer");
            if (ht != null) ht.SetValue(chat, 0f);
            ((Terminal)chat).AddString(text);
        }
    }
}
