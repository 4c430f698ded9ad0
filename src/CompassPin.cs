using HarmonyLib;

namespace CyveTix
{
    // The compass view places its strip relative to the hotbar bounds it is given.
    // Running before the original Place, this prefix rewrites the hotbar arguments to
    // describe an empty area and sets the top from our own "Top" setting scaled by the
    // UI scale, so the strip no longer follows the hotbar.
    internal static class CompassPin
    {
        public static void Apply(Harmony harmony)
        {
            var place = AccessTools.Method(AccessTools.TypeByName("SeneaLUI.Hud.CompassView"), "Place");
            // When the compass view type or its Place method cannot be found, nothing is patched
            // and the strip keeps its default placement.
            if (place == null) return;
            harmony.Patch(place,
                prefix: new HarmonyMethod(typeof(CompassPin), nameof(IgnoreHotbar)));
        }

        public static void IgnoreHotbar([HarmonyArgument(1)] float sc,
            [HarmonyArgument(2)] ref float hotTop, [HarmonyArgument(3)] ref float hotRight, [HarmonyArgument(4)] ref float hotBottom)
        {
            hotRight = 0f;
            hotBottom = 0f;
            // At a scale of 0.01 or below, hotTop keeps the value passed in rather than dropping
            // to near 0. For example, Top 40 at scale 1.5 gives hotTop 60.
            if (sc > 0.01f)
                hotTop = CyveTixPlugin.CompassTop.Value * sc;
        }
    }
}
