// Stand-in for uGUI layout and scrolling (layout groups, content size fitter, aspect fitter,
// scroll rect, scrollbar, mask) and for the engine's rendering objects (camera, render texture,
// light, animator, render settings). Layout groups stack their children by preferred size when
// rebuilt; a camera's Render fills its target with the clear colour (no scene is drawn).
using System.Collections.Generic;
using System.Linq;
using TMPro;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredShading = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None, Hard, Soft }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        internal Color32[] Pixels;
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; Pixels = new Color32[width * height]; }
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// Always true in this stub, even after Release, unlike Unity, which reports false until
        /// the texture is created and again after Release.
        /// </summary>
        public bool IsCreated() => true;
    }

    public partial class Camera
    {
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public RenderingPath renderingPath { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool orthographic { get; set; }
        public float aspect { get; set; } = 1f;

        /// <summary>Stand-in: clears the target to the background colour; no scene is drawn.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            // Every clear mode but SolidColor fills opaque black here, whereas Unity clears to the
            // skybox or leaves the old contents for the other modes.
            Color32 c = clearFlags == CameraClearFlags.SolidColor ? (Color32)backgroundColor : new Color32(0, 0, 0, 255);
            for (int i = 0; i < targetTexture.Pixels.Length; i++) targetTexture.Pixels[i] = c;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool applyRootMotion { get; set; }
        public string State { get; private set; }
        public void Play(string state) => State = state;
        public void Play(string state, int layer, float time) => State = state;
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which advances the animator's state by the
        /// given time.
        /// </summary>
        public void Update(float dt) { }
        /// <summary>
        /// Always null in this stub, while Unity returns the bone's transform on a humanoid rig.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = Color.gray;
    }

    public partial class Texture2D
    {
        /// <summary>Copies pixels from RenderTexture.active.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = false)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height)
                        SetPixel(dx, dy, rt.Pixels[sy * rt.width + sx]);
                }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement { }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        internal IEnumerable<RectTransform> Children() =>
            transform.Children.OfType<RectTransform>().Where(c => c.gameObject.activeSelf && !(c.GetComponent<LayoutElement>()?.ignoreLayout ?? false));

        internal abstract void Arrange();

        internal static float Preferred(RectTransform rt, bool height)
        {
            var le = rt.GetComponent<LayoutElement>();
            float p = le == null ? -1f : height ? le.preferredHeight : le.preferredWidth;
            if (p >= 0f) return p;
            float min = le == null ? -1f : height ? le.minHeight : le.minWidth;
            var group = rt.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null) return Mathf.Max(min, group.PreferredSize(height));
            var text = rt.GetComponent<TMP_Text>();
            if (text != null) return Mathf.Max(min, height ? text.preferredHeight : text.preferredWidth);
            return Mathf.Max(min, height ? rt.rect.height : rt.rect.width);
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        protected abstract bool Vertical { get; }

        internal float PreferredSize(bool height)
        {
            var kids = Children().ToList();
            if (height == Vertical)
                return kids.Sum(k => Preferred(k, height)) + spacing * Mathf.Max(0, kids.Count - 1) + (height ? padding.vertical : padding.horizontal);
            return (kids.Count == 0 ? 0f : kids.Max(k => Preferred(k, height))) + (height ? padding.vertical : padding.horizontal);
        }

        // Children stacked from the top (vertical) or the left (horizontal), each at its
        // preferred size along the stack and stretched across it when controlled.
        internal override void Arrange()
        {
            // childAlignment, the childForceExpand flags and flexible sizes are ignored in this
            // stub, while uGUI's layout groups use them to place and grow children.
            var self = (RectTransform)transform;
            Rect r = self.rect;
            float at = Vertical ? padding.top : padding.left;
            foreach (var k in Children())
            {
                k.anchorMin = k.anchorMax = new Vector2(0f, 1f);
                k.pivot = new Vector2(0f, 1f);
                float along = Preferred(k, Vertical);
                float across = Vertical ? (childControlWidth ? r.width - padding.horizontal : k.sizeDelta.x) : (childControlHeight ? r.height - padding.vertical : k.sizeDelta.y);
                if (Vertical)
                {
                    k.sizeDelta = new Vector2(across, childControlHeight ? along : k.sizeDelta.y);
                    k.anchoredPosition = new Vector2(padding.left, -at);
                    at += k.sizeDelta.y + spacing;
                }
                else
                {
                    k.sizeDelta = new Vector2(childControlWidth ? along : k.sizeDelta.x, across);
                    k.anchoredPosition = new Vector2(at, -padding.top);
                    at += k.sizeDelta.x + spacing;
                }
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool Vertical => true; }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool Vertical => false; }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        internal void Fit()
        {
            var rt = (RectTransform)transform;
            if (verticalFit == FitMode.PreferredSize) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, LayoutGroup.Preferred(rt, true));
            if (horizontalFit == FitMode.PreferredSize) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, LayoutGroup.Preferred(rt, false));
        }
    }

    /// <summary>
    /// Only stores its settings in this stub; uGUI's AspectRatioFitter resizes its rect to match
    /// the ratio.
    /// </summary>
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>Fits and arranges the rect and everything under it, children first.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform rt)
        {
            foreach (var child in rt.Children.OfType<RectTransform>().ToArray()) ForceRebuildLayoutImmediate(child);
            rt.GetComponent<ContentSizeFitter>()?.Fit();
            rt.GetComponent<LayoutGroup>()?.Arrange();
        }
    }

    /// <summary>
    /// Does no clipping in this stub, unlike uGUI's Mask, which hides children outside its graphic.
    /// </summary>
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float value { get; set; }
        public float size { get; set; } = 0.2f;
        public int numberOfSteps { get; set; }
    }

    /// <summary>
    /// Only stores its settings in this stub: nothing scrolls or moves the content, unlike uGUI's
    /// ScrollRect.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalNormalizedPosition { get; set; } = 1f;
        public Vector2 velocity { get; set; }
    }
}
