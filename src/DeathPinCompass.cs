/*
 * Patches Minimap.AddPin and a reflected compass view's Shown method, and both hooks act only
 * while the DeathPinOnCompass setting is on. New death pins are set as checked right after
 * creation. Shown returns true for death pins, and every other pin keeps its original result.
 */
using HarmonyLib;
using System.Reflection;

namespace CyveTix
{
    // Marks death pins as checked when they are added and lets the compass view show them.
    internal static class DeathPinCompass
    {
        private static MethodInfo _addPin, _shown;

        public static void Apply(Harmony harmony)
        {
            _addPin = AccessTools.Method(typeof(Minimap), "AddPin");
            // Each patch is applied only when its method is found.
            if (_addPin != null)
                harmony.Patch(_addPin, postfix: new HarmonyMethod(typeof(DeathPinCompass), nameof(AfterAddPin)));
            var compass = AccessTools.TypeByName("SeneaLUI.Hud.CompassView");
            _shown = compass != null ? AccessTools.Method(compass, "Shown") : null;
            if (_shown != null)
                harmony.Patch(_shown, postfix: new HarmonyMethod(typeof(DeathPinCompass), nameof(AllowDeathOnCompass)));
        }

        /// <summary>
        /// A missing config entry counts as disabled.
        /// </summary>
        private static bool Enabled()
            => CyveTixPlugin.DeathPinOnCompass != null && CyveTixPlugin.DeathPinOnCompass.Value;

        private static void AfterAddPin(Minimap.PinData __result, Minimap.PinType type)
        {
            if (!Enabled() || __result == null || type != Minimap.PinType.Death) return;
            __result.m_checked = true;
        }

        private static void AllowDeathOnCompass(Minimap.PinData pin, ref bool __result)
        {
            if (!Enabled() || pin == null || pin.m_type != Minimap.PinType.Death) return;
            __result = true;
        }
    }
}
