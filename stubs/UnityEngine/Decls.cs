// Stand-in for UnityEngine (engine, UI, event system modules): type declarations; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = ids.Count + 1;
                ids[name] = id;
            }

            return id;
        }

        /// <summary>
        /// Any name yields a new Shader here, unlike Unity, which returns null when no shader of
        /// that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static Color GetGlobalColor(int id) => globals.TryGetValue(id, out object v) && v is Color c ? c : default;
        public static Vector4 GetGlobalVector(int id) => globals.TryGetValue(id, out object v) && v is Vector4 c ? c : default;
        public static void SetGlobalColor(int id, Color value) => globals[id] = value;
        public static void SetGlobalColor(string name, Color value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int id, Vector4 value) => globals[id] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[PropertyToID(name)] = value;
    }

    /// <summary>Stand-in: a material is its named property values.</summary>
    public class Material : Object
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; foreach (var kv in source.values) values[kv.Key] = kv.Value; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(int id) => values.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public Color GetColor(int id) => values.TryGetValue(id, out object v) && v is Color c ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public float GetFloat(int id) => values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int id) => values.TryGetValue(id, out object v) && v is Vector4 c ? c : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetColor(int id, Color value) => values[id] = value;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Returns the shared material itself, unlike Unity, whose material getter makes and
        /// assigns a per-renderer copy on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        /// <summary>
        /// Empty here, so block values never reach any material; Unity applies them when the
        /// renderer draws.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
    }

    public class MeshRenderer : Renderer { }
    /// <summary>
    /// The mesh getter returns the shared mesh here, unlike Unity, which duplicates it for this
    /// filter on first access.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class Mesh : Object { }
    public class Light : Behaviour { }
    public class Camera : Behaviour
    {
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float fieldOfView { get; set; } = 60f;
        public static Camera main { get; set; }
        /// <summary>
        /// Renders nothing and returns true for any non-null target.
        /// </summary>
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask) => cubemap != null;
        /// <summary>
        /// Returns its argument unchanged in both directions, with no projection through the camera
        /// as Unity does.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
        public Vector3 ScreenToWorldPoint(Vector3 position) => position;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public Canvas rootCanvas { get { Canvas root = this; for (Transform t = transform?.parent; t != null; t = t.parent) { Canvas c = t.gameObject.GetComponent<Canvas>(); if (c != null) root = c; } return root; } }
        /// <summary>
        /// Empty, as this stub keeps no canvas layout to rebuild.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component { }
    public class Collider : Component { }
    public class Texture : Object { }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        /// <summary>
        /// Format and mipChain are ignored; the pixel array always holds width*height Color32
        /// values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public int width { get; }
        public int height { get; }
        internal Color32[] pixels;
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Empty here; pixels live only in the managed array, with no GPU upload as in Unity.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture { }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// Only texture, rect and border are kept; pivot, pixelsPerUnit, extrude and meshType are
        /// dropped.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect, border = border };
    }

    /// <summary>Stand-in: a font holds the characters a host gives it; every one unless set.</summary>
    public class Font : Object
    {
        public string characters { get; set; }
        public bool HasCharacter(char c) => characters == null || characters.IndexOf(c) >= 0;
    }
    public class ComputeBuffer : IDisposable
    {
        public ComputeBuffer(int count, int stride) { this.count = count; }
        public int count { get; }
        /// <summary>
        /// Both SetData overloads and Dispose are empty, so no data is stored and count is the only
        /// state.
        /// </summary>
        public void SetData(Array data) { }
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) { }
        public void Dispose() { }
    }

    /// <summary>Stand-in: no physics scene, so a ray hits nothing.</summary>
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Both overloads draw nothing.
        /// </summary>
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs) { }
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs, int argsOffset,
            MaterialPropertyBlock properties, UnityEngine.Rendering.ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera, UnityEngine.Rendering.LightProbeUsage lightProbeUsage) { }
    }

    public enum KeyCode { None = 0, Escape = 27, F = 102, RightControl = 305, LeftControl = 306 }

    /// <summary>Stand-in: a host presses keys for the next frame.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static void Press(KeyCode key) { held.Add(key); down.Add(key); }
        public static void Release(KeyCode key) => held.Remove(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static Vector3 mousePosition { get; set; }
    }

    public static class Resources { }
    public static class Screen { }
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the point is tested directly against rect.rect, with no
        /// screen-to-local conversion as in Unity.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => rect != null && rect.rect.Contains(screenPoint);
    }

    public struct Bounds { }
    public struct Pose
    {
        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
    }
    public struct RaycastHit { public Collider collider { get; set; } public Vector3 point { get; set; } public float distance { get; set; } }
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
}

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>The Unity runtime this plug-in targets; a host may set another to test the check.</summary>
        public static string unityVersion { get; set; } = "2022.3.62f2";
        public static string dataPath { get; set; } = "";
        /// <summary>
        /// Always true in this stub.
        /// </summary>
        public static bool isPlaying => true;
        public static event Action quitting;

        /// <summary>Stand-in: runs the quit path (the quitting event) as the engine does on exit.</summary>
        public static void Quit() => quitting?.Invoke();
    }
}
