// Stand-in for Unity's built-in primitives (UnityEngine): GameObject.CreatePrimitive builds a unit cube
// or a 10 x 10 m plane with a mesh, a renderer with the default material, and a collider.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's primitive types are here: Sphere, Capsule, Cylinder and Quad are absent.
    /// Cube and Plane keep Unity's numeric values.
    /// </summary>
    public enum PrimitiveType
    {
        Cube = 3,
        Plane = 4,
    }

    public partial class GameObject
    {
        private static Mesh cubeMesh;
        private static Mesh planeMesh;
        private static Material defaultMaterial;

        /// <summary>A cube (1 m, box collider) or a plane (10 m in X and Z, facing up, mesh collider).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = type == PrimitiveType.Cube ? CubeMesh() : PlaneMesh();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (defaultMaterial == null)
            {
                defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            }
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            if (type == PrimitiveType.Cube)
            {
                go.AddComponent<BoxCollider>();
            }
            else
            {
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
            return go;
        }

        private static Mesh CubeMesh()
        {
            if (cubeMesh != null)
            {
                return cubeMesh;
            }
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            Vector3[] faces = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in faces)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(n, u);
                int start = vertices.Count;
                Vector3 c = n * 0.5f;
                vertices.Add(c + (-u - v) * 0.5f);
                vertices.Add(c + (u - v) * 0.5f);
                vertices.Add(c + (u + v) * 0.5f);
                vertices.Add(c + (-u + v) * 0.5f);
                AddQuad(triangles, vertices, start, n);
            }
            cubeMesh = Build("Cube", vertices, triangles);
            return cubeMesh;
        }

        private static Mesh PlaneMesh()
        {
            if (planeMesh != null)
            {
                return planeMesh;
            }
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int z = 0; z <= 10; z++)
            {
                for (int x = 0; x <= 10; x++)
                {
                    vertices.Add(new Vector3(x - 5f, 0f, z - 5f));
                }
            }
            for (int z = 0; z < 10; z++)
            {
                for (int x = 0; x < 10; x++)
                {
                    int a = z * 11 + x;
                    triangles.AddRange(new[] { a, a + 11, a + 12, a, a + 12, a + 1 });
                }
            }
            planeMesh = Build("Plane", vertices, triangles);
            return planeMesh;
        }

        /// <summary>Two triangles over four corners, wound so that Unity sees their front from the normal's side.</summary>
        private static void AddQuad(List<int> triangles, List<Vector3> vertices, int s, Vector3 normal)
        {
            Vector3 face = Vector3.Cross(vertices[s + 1] - vertices[s], vertices[s + 2] - vertices[s]);
            if (Vector3.Dot(face, normal) > 0f)
            {
                triangles.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            else
            {
                triangles.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
            }
        }

        private static Mesh Build(string name, List<Vector3> vertices, List<int> triangles)
        {
            // Unity's built-in primitive meshes also carry normals, UVs and tangents. These meshes
            // get only vertices, triangles and bounds.
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
