using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CyveTix
{
    // Caps the rendered height of the player's vital bars drawn by TalmeVik UI.
    internal static class HealthBarCap
    {
        private static MethodInfo _clamp;

        public static void Apply(Harmony harmony)
        {
            var viewType = AccessTools.TypeByName("SeneaLUI.Hud.VitalsView");
            // Null when the type or its Player overload is absent; nothing is patched then.
            var tick = viewType == null ? null : AccessTools.Method(viewType, "Tick", new[] { typeof(Player) });
            if (tick == null)
            {
                Debug.LogWarning("[TalmeVik HUD Layout] VitalsView.Tick not found; health bar height cap is off.");
                return;
            }
            // Set before patching, because Patch runs the transpiler at once and the emitted calls
            // use this field.
            _clamp = AccessTools.Method(typeof(HealthBarCap), nameof(ClampHeight));
            harmony.Patch(tick, transpiler: new HarmonyMethod(typeof(HealthBarCap), nameof(TranspileTick)));
        }

        // Without a preference, or with one below 40, the height passes through unchanged.
        // Otherwise any height above the preference is capped while shorter heights stay verbatim.
        public static float ClampHeight(float height)
        {
            // With no setting, limit equals height, so it passes. Limit 60: height 80 gives 60, 50
            // stays 50; limit 30 leaves 80 unchanged.
            float limit = CyveTixPlugin.HealthBarMaxHeight?.Value ?? height;
            return limit < 40f || height <= limit ? height : limit;
        }

        // Clamps the height local computed in Tick, every _barH store and every Meter.Resize argument.
        private static IEnumerable<CodeInstruction> TranspileTick(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int extra = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (IsHeightLocalStore(code, i))
                {
                    var local = code[i].operand;
                    yield return code[i];
                    // The original store stays first; the local is then reloaded, clamped and
                    // stored again, so later reads see the capped value.
                    yield return new CodeInstruction(OpCodes.Ldloc_S, local);
                    yield return new CodeInstruction(OpCodes.Call, _clamp);
                    yield return new CodeInstruction(OpCodes.Stloc_S, local);
                    extra++;
                    continue;
                }
                if (IsBarHeightStore(code[i]) || IsMeterResize(code[i]))
                {
                    // Inserted just before the store or call, so the clamp rewrites the float on
                    // top of the stack: the stored value, or the last Resize argument.
                    yield return new CodeInstruction(OpCodes.Call, _clamp);
                    extra++;
                }
                yield return code[i];
            }
            // Runs only after every instruction has been yielded, so extra holds the full count.
            if (extra < 2)
                Debug.LogWarning("[TalmeVik HUD Layout] Health bar height cap patched " + extra + " site(s); expected at least 2. TalmeVik UI layout may have changed.");
        }

        // A local store followed by a static field load and a read of the Thick field.
        private static bool IsHeightLocalStore(List<CodeInstruction> code, int i)
        {
            // Keeps both lookahead reads in range; only the short-form Stloc_S is matched.
            if (i + 2 >= code.Count || code[i].opcode != OpCodes.Stloc_S) return false;
            var style = code[i + 1];
            var thick = code[i + 2];
            return style.opcode == OpCodes.Ldsfld
                && thick.opcode == OpCodes.Ldfld
                && (thick.operand as FieldInfo) != null
                && ((FieldInfo)thick.operand).Name == "Thick";
        }

        // A store to the _barH field.
        private static bool IsBarHeightStore(CodeInstruction ins)
            => ins != null
               && ins.opcode == OpCodes.Stfld
               && (ins.operand as FieldInfo) != null
               && ((FieldInfo)ins.operand).Name == "_barH";

        /// <summary>
        /// Matches by simple names only, so any Resize on any type named Meter counts.
        /// </summary>
        private static bool IsMeterResize(CodeInstruction ins)
            => ins != null
               && (ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
               && (ins.operand as MethodInfo) != null
               && ((MethodInfo)ins.operand).Name == "Resize"
               && ((MethodInfo)ins.operand).DeclaringType != null
               && ((MethodInfo)ins.operand).DeclaringType.Name == "Meter";
    }
}
