// Stand-in for the engine's Camera, Light, Gizmos and command buffers (UnityEngine.Rendering).
// Nothing is drawn: Render and command buffers do nothing, lights and gizmos keep values only. The
// camera's projections are real: they follow from its transform (looking along +z), fieldOfView
// (vertical, degrees) or orthographicSize, aspect and its viewport rect on the Screen.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TransparencySortMode { Default, Perspective, Orthographic }

    public enum FilterMode { Point, Bilinear }

    public enum RenderTextureFormat { ARGB32 }

    public sealed class Camera : Behaviour
    {
        float? fixedAspect;

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public TransparencySortMode transparencySortMode { get; set; }
        public Vector3 transparencySortAxis { get; set; } = Vector3.forward;
        public RenderTexture targetTexture { get; set; }

        // The viewport rect, 0..1 of the target.
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        // Width over height of the pixel rect unless set.
        public float aspect
        {
            get { Rect r = pixelRect; return fixedAspect ?? (r.height > 0f ? r.width / r.height : 1f); }
            set => fixedAspect = value;
        }

        public void Render() { }
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }

        // Half the view's height and width at one unit in front (perspective) or in all (orthographic).
        Vector2 HalfExtent(float distance)
        {
            float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * distance;
            return new Vector2(h * aspect, h);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfExtent(p.z);
            return new Vector3(p.x / half.x * 0.5f + 0.5f, p.y / half.y * 0.5f + 0.5f, p.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfExtent(position.z);
            var p = new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z);
            return transform.position + transform.rotation * p;
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        Vector3 ViewportToScreenPoint(Vector3 v) { Rect r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        Vector3 ScreenToViewportPoint(Vector3 s) { Rect r = pixelRect; return new Vector3((s.x - r.x) / r.width, (s.y - r.y) / r.height, s.z); }

        // From the near plane through the screen point (along the view for an orthographic camera).
        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 v = ScreenToViewportPoint(position);
            Vector3 near = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            return new Ray(near, orthographic ? transform.forward : near - transform.position);
        }
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    // Editor drawing aids: nothing is drawn.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeImageEffects = 18 }

    public enum BuiltinRenderTextureType { CameraTarget = 2 }

    public enum ShadowCastingMode { Off, On }

    public enum LightProbeUsage { Off, BlendProbes }

    public enum ReflectionProbeUsage { Off, BlendProbes }

    public enum CompareFunction { Always = 8 }

    public struct RenderTargetIdentifier
    {
        /// <summary>
        /// The name ID or built-in type is dropped, so every identifier is the same default value,
        /// unlike Unity's, which keeps the target it names.
        /// </summary>
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier();
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier();
    }

    // A list of drawing commands for a camera: kept by name only, nothing runs.
    public class CommandBuffer
    {
        public string name { get; set; }

        public void Clear() { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawRenderer(Renderer renderer, Material material) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void SetGlobalColor(int nameID, Color value) { }
        public void SetGlobalFloat(int nameID, float value) { }
        public void SetGlobalVector(int nameID, Vector4 value) { }
    }
}
