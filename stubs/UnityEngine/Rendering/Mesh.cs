// Stand-in for the engine's Mesh and MeshFilter: vertex data kept as plain arrays, nothing is drawn.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            var b = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateTangents() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // The filter's own copy of its mesh, made the first time it is asked for, as in the engine.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && !ownMesh)
                    sharedMesh = new Mesh { name = sharedMesh.name + " Instance", vertices = sharedMesh.vertices, normals = sharedMesh.normals, triangles = sharedMesh.triangles, bounds = sharedMesh.bounds };
                ownMesh = true;
                return sharedMesh;
            }
            set { sharedMesh = value; ownMesh = true; }
        }
        bool ownMesh;
    }
}
