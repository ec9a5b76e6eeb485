// Stand-in for UnityEngine (engine, UI, event system modules): type declarations; not Unity's code.
using System;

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

    public class Shader : Object { }
    public class Material : Object { }
    public class MaterialPropertyBlock { }
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class Mesh : Object { }
    public class Light : Behaviour { }
    public class Camera : Behaviour { }
    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour { }
    public class CanvasRenderer : Component { }
    public class Collider : Component { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Sprite : Object { }
    public class Font : Object { }
    public class ComputeBuffer : IDisposable { public void Dispose() { } }
    public static class Physics { }
    public static class Resources { }
    public static class Screen { }
    public static class GUIUtility { }
    public static class RectTransformUtility { }
    public struct Bounds { }
    public struct Pose { }
    public struct Ray { }
    public struct RaycastHit { }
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
        public static bool isPlaying => true;
        public static event Action quitting;

        /// <summary>Stand-in: runs the quit path (the quitting event) as the engine does on exit.</summary>
        public static void Quit() => quitting?.Invoke();
    }
}
