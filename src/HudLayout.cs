using UnityEngine;

namespace CyveTix
{
    // Where the UI mod's HUD pieces sit on screen.
    internal static class HudLayout
    {
        private static readonly Vector3[] Corners = new Vector3[4];

        // The UI mod's HUD root, SeneaLUI_Hud under the game's HUD, or null while it is absent.
        public static RectTransform UiRoot
        {
            get
            {
                Hud hud = Hud.instance;
                return hud != null && hud.m_rootObject != null ? hud.m_rootObject.transform.Find("SeneaLUI_Hud") as RectTransform : null;
            }
        }

        // The UI mod's shifted hotbar slot row, or null while its HUD is absent.
        public static RectTransform HotbarShift
        {
            get
            {
                RectTransform root = UiRoot;
                return root != null ? FindDeep(root, "p_rs_slots") as RectTransform : null;
            }
        }

        // World x of the rect's left edge (min) or right edge.
        public static float EdgeX(RectTransform rt, bool min)
        {
            rt.GetWorldCorners(Corners);
            return min ? Corners[0].x : Corners[2].x;
        }

        // World y of the rect's bottom edge (min) or top edge.
        public static float EdgeY(RectTransform rt, bool min)
        {
            rt.GetWorldCorners(Corners);
            return min ? Corners[0].y : Corners[2].y;
        }

        private static Transform FindDeep(Transform t, string name)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.name == name) return child;
                Transform found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
