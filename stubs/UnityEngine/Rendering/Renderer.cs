// Stand-in for the engine's renderers (Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer,
// SpriteRenderer, SpriteMask) and Sprite. Nothing is drawn; what is set is kept. As in the engine,
// reading `material`/`materials` gives the renderer its own copies of the shared materials (named
// "… (Instance)") the first time after they were set as shared. Bounds are real: the mesh's box (or
// the sprite's size) in world space.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool instanced;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { SetFirst(value); instanced = false; }
        }

        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { SetFirst(value); instanced = true; }
        }

        void SetFirst(Material m)
        {
            if (shared.Length == 0) shared = new Material[1];
            shared[0] = m;
        }

        public Material[] materials
        {
            get { Instance(); return (Material[])shared.Clone(); }
            set { shared = (Material[])(value ?? new Material[0]).Clone(); instanced = true; }
        }

        void Instance()
        {
            if (instanced) return;
            instanced = true;
            for (int i = 0; i < shared.Length; i++)
                if (shared[i] != null) shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
        }

        // The local box this renderer covers (a point by default).
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds => transform.TransformBounds(LocalBounds);
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? base.LocalBounds;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// updateWhenOffscreen is only stored here, and the box is always the shared mesh's stored
        /// bounds. In Unity, turning it on makes the renderer work out its bounds from the skinned
        /// pose every frame.
        /// </summary>
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int positionCount { get => positions.Length; set => System.Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class SpriteRenderer : Renderer
    {
        public Vector2 size { get; set; } = Vector2.one;
        internal override Bounds LocalBounds => new Bounds(Vector3.zero, size);
    }

    public class SpriteMask : Renderer { }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// Both overloads ignore the pivot, and this one also ignores pixelsPerUnit; the sprite
        /// keeps only its texture, rect and name. In Unity, pixelsPerUnit sets how large the sprite
        /// is in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : string.Empty };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }
}
