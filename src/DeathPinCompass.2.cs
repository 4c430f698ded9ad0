using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CyveTix
{
    // Shows gravestone (Death) pins on the compass view. A postfix on Minimap.AddPin
    // marks every new Death pin as checked, and a postfix on the compass view's Shown
    // reports Death pins as shown. Both do nothing while the setting is off.
    internal static class DeathPinCompass
    {
        private static MethodInfo _addPin;
        private static MethodInfo _shown;

        public static void Apply(Harmony harmony)
        {
            // The overload is matched by this exact parameter list. If it differs, _addPin is null
            // and AddPin is not patched.
            _addPin = AccessTools.Method(typeof(Minimap), "AddPin",
                new[] { AccessTools.TypeByName("UnityEngine.Vector3"), typeof(Minimap.PinType),
                    typeof(string), typeof(bool), typeof(bool), typeof(long) });
            if (_addPin != null)
                harmony.Patch(_addPin, postfix: new HarmonyMethod(typeof(DeathPinCompass), nameof(AfterAddPin)));

            var view = AccessTools.TypeByName("SeneaLUI.Hud.CompassView");
            // A missing compass view type leaves Shown unpatched, while the AddPin patch still
            // applies.
            _shown = view != null ? AccessTools.Method(view, "Shown") : null;
            if (_shown != null)
                harmony.Patch(_shown, postfix: new HarmonyMethod(typeof(DeathPinCompass), nameof(AllowDeathOnCompass)));
        }

        private static bool Enabled()
        {
            // The null check covers calls made before the setting is bound.
            return CyveTixPlugin.DeathPinOnCompass != null && CyveTixPlugin.DeathPinOnCompass.Value;
        }

        // Runs after the original AddPin and marks a newly added Death pin as checked.
        private static void AfterAddPin(Minimap.PinData __result, Minimap.PinType type)
        {
            // Only newly added Death pins are changed; pins that already exist are untouched.
            if (!Enabled() || __result == null || type != Minimap.PinType.Death) return;
            __result.m_checked = true;
        }

        // The compass filters its pin list with Shown(pin); for Death pins this
        // overrides the decision so they are shown.
        private static void AllowDeathOnCompass(Minimap.PinData pin, ref bool __result)
        {
            // Non-Death pins, or a disabled setting, keep the original result. Death pins are
            // reported as shown whatever the original returned.
            if (!Enabled() || pin == null || pin.m_type != Minimap.PinType.Death) return;
            __result = true;
        }
    }
}
