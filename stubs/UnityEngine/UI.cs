// Stand-in for uGUI (UnityEngine.UI) and the engine's 2-D assets: graphics keep their colour,
// sprite and fill state; textures keep their pixels as data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        private Color32[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; _pixels = new Color32[width * height];
        }
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat((Color32)Color.white, 16).ToArray()); return t; } }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void SetPixels32(Color32[] c) => Array.Copy(c, _pixels, Math.Min(c.Length, _pixels.Length));
        public void SetPixels(Color[] c) { for (int i = 0; i < Math.Min(c.Length, _pixels.Length); i++) _pixels[i] = c[i]; }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public Color[] GetPixels() => _pixels.Select(p => (Color)p).ToArray();
        /// <summary>
        /// Apply does nothing here, while in Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void LoadRawTextureData(byte[] data) => LoadRawData(data);
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; return true; }
        public bool LoadRawData(byte[] data)
        {
            for (int i = 0; i < _pixels.Length && i * 4 + 3 < data.Length; i++)
                _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            return true;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Stand-in: reads the size from a PNG header; pixels stay blank.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // The stub accepts only PNG data, while Unity's LoadImage also decodes JPG.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return tex.Reinitialize(w, h);
        }
        /// <summary>
        /// The stub ignores markNonReadable, while Unity then drops the CPU copy of the pixels.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => LoadImage(tex, data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public class Shader : Object
    {
        /// <summary>Stand-in: the properties the shader declares.</summary>
        public readonly System.Collections.Generic.List<(string Name, Rendering.ShaderPropertyType Type)> Properties = new System.Collections.Generic.List<(string, Rendering.ShaderPropertyType)>();
        /// <summary>
        /// The stub returns a new shader with an empty property list for any name, while Unity
        /// gives null when no shader of that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public int GetPropertyCount() => Properties.Count;
        public string GetPropertyName(int i) => Properties[i].Name;
        public Rendering.ShaderPropertyType GetPropertyType(int i) => Properties[i].Type;
        public static int PropertyToID(string name) => name.GetHashCode();
        private static readonly System.Collections.Generic.Dictionary<int, float> Globals = new System.Collections.Generic.Dictionary<int, float>();
        public static float GetGlobalFloat(int id) => Globals.TryGetValue(id, out var v) ? v : 0f;
        public static void SetGlobalFloat(int id, float v) => Globals[id] = v;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source?.shader; if (source != null) foreach (var p in source._props) _props[p.Key] = p.Value; }
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public bool HasFloat(string name) => _props.TryGetValue(name, out var v) && v is float;
        public bool HasColor(string name) => _props.TryGetValue(name, out var v) && v is Color;
        public void SetFloat(string name, float v) => _props[name] = v;
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color v) => _props[name] = v;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not, assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => All<T>();
        /// <summary>
        /// The stub always returns null, while Unity loads the asset stored at that path under a
        /// Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        private static T[] All<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The stub ignores the camera, while Unity projects the point through it when one is given
        /// and uses the world x and y only for a null camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => new Vector2(world.x, world.y);
        public static bool RectangleContainsScreenPoint(RectTransform rt, Vector2 p) => RectangleContainsScreenPoint(rt, p, null);
        public static bool RectangleContainsScreenPoint(RectTransform rt, Vector2 p, Camera cam)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return p.x >= c[0].x && p.x <= c[2].x && p.y >= c[0].y && p.y <= c[2].y;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rt, Vector2 screen, Camera cam, out Vector2 local)
        {
            local = rt.InverseTransformPoint(screen);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class UIBehaviour : MonoBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        private Material _material;
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public int depth => transform.GetSiblingIndex();
        public virtual Material material { get => _material ?? defaultMaterial; set => _material = value; }
        public static Material defaultGraphicMaterial { get; } = new Material((Shader)null) { name = "Default UI Material" };
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public void SetAllDirty() { }
        public void SetVerticesDirty() { }
        /// <summary>
        /// The stub sets the alpha at once, on color itself, while Unity fades the CanvasRenderer's
        /// alpha over the duration and leaves color unchanged.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginHorizontal { Left = 0, Right = 1 }
        public enum OriginVertical { Bottom = 0, Top = 1 }
        public Sprite sprite { get; set; }
        /// <summary>
        /// Setting overrideSprite overwrites sprite in this stub, while in Unity it is a separate
        /// override and sprite keeps its value.
        /// </summary>
        public Sprite overrideSprite { get => sprite; set => sprite = value; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => _fill; set => _fill = Mathf.Clamp01(value); }
        private float _fill = 1f;
        public bool fillCenter { get; set; } = true;
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public void SetNativeSize() { if (sprite != null) rectTransform.sizeDelta = sprite.rect.size; }
    }

    /// <summary>The legacy uGUI text.</summary>
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }
}

namespace UnityEngine.UI
{
    public class RectMask2D : UIBehaviour { }

    public class GraphicRaycaster : UIBehaviour { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}

namespace UnityEngine
{
    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color c)
        {
            Color32 b = c;
            return b.r.ToString("X2") + b.g.ToString("X2") + b.b.ToString("X2") + b.a.ToString("X2");
        }
        public static string ToHtmlStringRGB(Color c) => ToHtmlStringRGBA(c).Substring(0, 6);
    }

    /// <summary>Stand-in: kept in memory for the process; Save is a no-op.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public static string GetString(string key, string def = "") => Values.TryGetValue(key, out var v) && v is string s ? s : def;
        public static void SetString(string key, string v) => Values[key] = v;
        public static int GetInt(string key, int def = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : def;
        public static void SetInt(string key, int v) => Values[key] = v;
        public static float GetFloat(string key, float def = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : def;
        public static void SetFloat(string key, float v) => Values[key] = v;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void Save() { }
    }
}
