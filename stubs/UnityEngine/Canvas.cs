// Stand-in for UnityEngine's Canvas and Screen: sorting state and the willRenderCanvases event
// that Frame.Step raises once a frame.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        internal static void RaiseWillRender() => willRenderCanvases?.Invoke();

        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public int sortingOrder { get; set; }
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => rootCanvas == this;
        public Canvas rootCanvas
        {
            get
            {
                Canvas found = this;
                for (var t = transform.parent; !(t is null); t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c) found = c;
                return found;
            }
        }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which forces pending layout and canvas updates
        /// to run at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public partial class Camera : Behaviour
    {
        public static Camera main { get; set; }
    }
}
