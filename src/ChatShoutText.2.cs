using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CyveTix
{
    internal static class ChatShoutText
    {
        private static bool _applied;

        public static bool Applied
        {
            get { return _applied; }
        }

        /// <summary>
        /// Selects the overloads by parameter count, so other overloads of these names are not
        /// patched.
        /// </summary>
        private static IEnumerable<MethodInfo> ShoutFormatters()
        {
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Chat)))
            {
                if (method.Name == "AddInworldText" && method.GetParameters().Length == 6)
                {
                    yield return method;
                }
            }
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Terminal)))
            {
                if (method.Name == "AddString" && method.GetParameters().Length == 4)
                {
                    yield return method;
                }
            }
        }

        public static void Apply(Harmony harmony)
        {
            // Applied is true if at least one formatter could be patched.
            _applied = false;
            foreach (MethodInfo formatter in ShoutFormatters())
            {
                if (PatchToUpper(harmony, formatter))
                {
                    _applied = true;
                }
            }

            MethodInfo inworld = AccessTools.Method(typeof(Chat), "AddInworldText");
            if (inworld != null)
            {
                try
                {
                    harmony.Patch(inworld, prefix: new HarmonyMethod(typeof(ChatShoutText), "HideOverHead"));
                }
                catch (Exception)
                {
                }
            }
        }

        private static bool PatchToUpper(Harmony harmony, MethodInfo target)
        {
            if (target == null)
            {
                return false;
            }
            try
            {
                harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ChatShoutText), "ReplaceToUpper"));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only ToUpper calls whose result is stored at once are replaced, so the replacement's
        /// output lands where the upper-cased text used to.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceToUpper(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo toUpper = AccessTools.Method(typeof(string), "ToUpper", Type.EmptyTypes);
            MethodInfo keep = AccessTools.Method(typeof(ChatShoutText), "KeepTypedCase");
            List<CodeInstruction> list = instructions.ToList();
            for (int i = 0; i < list.Count; i++)
            {
                CodeInstruction instruction = list[i];
                if (instruction.opcode == OpCodes.Callvirt && (object)instruction.operand == (object)toUpper && StoresResult(list, i))
                {
                    // Call is used because KeepTypedCase is static. The string is already on the
                    // stack as its argument.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = keep;
                }
            }
            return list;
        }

        private static bool StoresResult(List<CodeInstruction> instructions, int index)
        {
            if (index + 1 >= instructions.Count)
            {
                return false;
            }
            OpCode next = instructions[index + 1].opcode;
            return next == OpCodes.Starg
                || next == OpCodes.Starg_S
                || next == OpCodes.Stloc
                || next == OpCodes.Stloc_S
                || next == OpCodes.Stfld;
        }

        /// <summary>
        /// Harmony prefix on AddInworldText. Returning false skips the text above the head for
        /// shouts when the hide setting is on.
        /// </summary>
        private static bool HideOverHead(Talker.Type type)
        {
            return type != Talker.Type.Shout
                || CyveTixPlugin.HideShoutOverHead == null
                || !CyveTixPlugin.HideShoutOverHead.Value;
        }

        /// <summary>
        /// Stands in for string.ToUpper in the patched methods. It upper-cases when the chat
        /// settings are off or ShoutKeepsCapitalization is on. Otherwise it returns the text as
        /// typed. Null stays null.
        /// </summary>
        public static string KeepTypedCase(string text)
        {
            if (text == null)
            {
                return null;
            }
            if (!CyveTixPlugin.ChatSettingsOn())
            {
                return text.ToUpper();
            }
            return CyveTixPlugin.ShoutKeepsCapitalization != null && CyveTixPlugin.ShoutKeepsCapitalization.Value ? text.ToUpper() : text;
        }
    }
}
