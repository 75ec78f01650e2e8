/*
 * Builds a hollow ring of fog around a vertical axis from a copy of a scene fog material tinted
 * toward the drowsy color, and keeps at most one such shell alive in static fields. Build first
 * tears down any earlier shell, then copies and tints the material and generates a mesh of two
 * flat ring caps and two cylindrical walls in coordinates relative to the axis. Refresh re-tints
 * the live copy after a setting changes. Remove destroys the object, its generated mesh and the
 * copied material. The shell only has a renderer and no collider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DontTouchTheGround.HotGround
{
    // =======================================================================
    // 眠気の空間の外側: 霧の表面のマテリアルで包む殻
    //
    // 内輪と外輪の間を、天面・底面・内側面・外側面の 4 枚の面で囲む。
    // マテリアルはシーンにある霧の表面を複製し、眠気の色を付けて使う。
    // 当たり判定は持たない。
    // =======================================================================
    internal static class CitadelFogShell
    {
        const string ShellName = "DontTouchTheGround_CitadelFogShell";
        /// <summary>
        /// Searched in this order: a material named exactly like the first entry wins over one
        /// matching the second, whatever order Unity returns them in.
        /// </summary>
        static readonly string[] MaterialNames = { "FogSurface", "FogDepth Fade" };
        /// <summary>
        /// Number of angular steps around each ring; caps and walls sample Segments + 1 angles, so
        /// the last sample repeats the first position and the seam still gets its own UVs.
        /// </summary>
        const int Segments = 96;
        /// <summary>
        /// Pulls the fog surfaces 0.4 m inside the given radii, e.g. radii 10 and 30 put the walls
        /// at 10.4 and 29.6.
        /// </summary>
        const float WallInset = 0.4f;
        /// <summary>
        /// World metres to UV units: one texture repeat every 10 m on caps and walls.
        /// </summary>
        const float UvScale = 0.1f;

        /// <summary>
        /// Only the most recent shell and its material copy are tracked; both are owned here and
        /// destroyed by Remove.
        /// </summary>
        static GameObject _shell;
        static Material _material;

        public static void Build(Transform parent, Vector3 axis,
                                 float innerRadius, float outerRadius, float bottomY, float topY)
        {
            // Called first so rebuilding never leaves an earlier shell, mesh or material copy
            // behind.
            Remove();
            Material fogMaterial = FindMaterial();
            if (fogMaterial == null)
            {
                Plugin.Log.LogWarning("[CitadelFogShell] 霧の表面のマテリアルが見つからないため、眠気の空間の外側の霧は出しません。");
                return;
            }

            // 元のマテリアルに触らないよう複製し、色を付ける
            var material = new Material(fogMaterial);
            material.name = "DontTouchTheGround_CitadelFog";
            _material = material;
            Tint(_material);

            float inner = innerRadius + WallInset;
            float outer = outerRadius - WallInset;
            // Heights are passed relative to the axis because the shell object sits at the axis;
            // e.g. axis.y 100 with bottomY 80 and topY 150 gives local heights -20 to 50.
            Mesh mesh = BuildMesh(inner, outer, bottomY - axis.y, topY - axis.y);

            _shell = new GameObject(ShellName);
            _shell.transform.SetParent(parent, false);
            // Position and rotation are world values, so the mesh lines up with the axis wherever
            // the parent is placed.
            _shell.transform.position = axis;
            _shell.transform.rotation = Quaternion.identity;
            _shell.transform.localScale = Vector3.one;
            _shell.layer = LayerMask.NameToLayer("Default");
            _shell.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rend = _shell.AddComponent<MeshRenderer>();
            rend.sharedMaterial = _material;
            // 雲なので影を落としたり受けたりさせない
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            _shell.SetActive(true);
            Plugin.Log.LogInfo($"[CitadelFogShell] 眠気の空間の外側の霧: {fogMaterial.name} (shader={fogMaterial.shader.name}) / 半径{inner:F1}～{outer:F1}m, Y={bottomY:F1}～{topY:F1}");
        }

        public static void Remove()
        {
            if (_shell != null)
            {
                // The mesh was made in BuildMesh for this shell alone, and destroying the
                // GameObject does not free a mesh created at runtime, so it is destroyed
                // separately.
                var filter = _shell.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                    UnityEngine.Object.Destroy(filter.sharedMesh);
                UnityEngine.Object.Destroy(_shell);
            }
            if (_material != null)
                UnityEngine.Object.Destroy(_material);
            _shell = null;
            _material = null;
        }

        // 設定変更を既存のマテリアルへ反映する
        public static void Refresh()
        {
            // Does nothing until Build has succeeded; otherwise re-reads the drowsy color, the
            // Gloom color and the opacity setting.
            if (_material != null)
                Tint(_material);
        }

        static Material FindMaterial()
        {
            Material[] all = Resources.FindObjectsOfTypeAll<Material>();
            foreach (string wanted in MaterialNames)
            {
                foreach (Material m in all)
                    if (m != null && m.name == wanted) return m;
            }
            return null;
        }

        static void Tint(Material material)
        {
            Color drowsy = Character.localCharacter != null
                ? Character.localCharacter.refs.afflictions.colorDrowsy
                : new Color(0.6f, 0.45f, 0.9f);
            // The Gloom fog color wins when CitadelGloomView has read one, so that read must come
            // before Build or Refresh; otherwise the color is 70% of the way from white to the
            // drowsy color, e.g. the fallback (0.6, 0.45, 0.9) gives (0.72, 0.615, 0.93).
            Color color = CitadelGloomView.GloomColor ?? Color.Lerp(Color.white, drowsy, 0.7f);
            if (material.HasProperty("_Color"))
            {
                // 透明度は元のまま
                Color now = material.GetColor("_Color");
                material.SetColor("_Color", new Color(color.r, color.g, color.b, now.a));
            }
            if (material.HasProperty("_Opacity"))
                material.SetFloat("_Opacity", Plugin.CitadelFogOpacity.Value);
        }

        // 外輪 (rOut) と内輪 (rIn) の間を、下端 bottom から上端 top までの面で囲む
        // 天面/底面はリング状、内輪と外輪の面は上下に伸びる帯
        static Mesh BuildMesh(float rIn, float rOut, float bottom, float top)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            AddCap(vertices, normals, uvs, triangles, rIn, rOut, bottom, Vector3.down);
            AddCap(vertices, normals, uvs, triangles, rIn, rOut, top, Vector3.up);
            AddSide(vertices, normals, uvs, triangles, rIn, bottom, top, true);
            AddSide(vertices, normals, uvs, triangles, rOut, bottom, top, false);

            var mesh = new Mesh();
            mesh.name = ShellName;
            // Four strips of 2 × 97 vertices each, 776 in all, are indexed with 32-bit indices.
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // Tangents are computed from the normals and UVs set above, so this call must come
            // after them.
            mesh.RecalculateTangents();
            return mesh;
        }

        // 天面・底面はリング状に同じ高さへ並べる
        // UV は X-Z 座標から引く
        static void AddCap(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int> triangles,
                           float rIn, float rOut, float y, Vector3 normal)
        {
            int baseIndex = vertices.Count;
            // Vertices are interleaved per angle: the even index lies on the inner radius, the odd
            // index on the outer.
            for (int s = 0; s <= Segments; s++)
            {
                float angle = s * Mathf.PI * 2f / Segments;
                var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 inner = dir * rIn + Vector3.up * y;
                Vector3 outer = dir * rOut + Vector3.up * y;
                vertices.Add(inner); vertices.Add(outer);
                normals.Add(normal); normals.Add(normal);
                uvs.Add(new Vector2(inner.x, inner.z) * UvScale);
                uvs.Add(new Vector2(outer.x, outer.z) * UvScale);
            }
            for (int s = 0; s < Segments; s++)
            {
                int a = baseIndex + s * 2;      // 内側
                int b = baseIndex + s * 2 + 1;  // 外側
                int c = baseIndex + s * 2 + 2;
                int d = baseIndex + s * 2 + 3;
                // The quad runs inner s, outer s, outer s+1, inner s+1; flipping it for the top
                // cap makes its triangles clockwise seen from above, so Unity draws that side
                // facing up, while the bottom cap keeps the order that faces down.
                AddQuad(triangles, a, b, d, c, normal == Vector3.up);
            }
        }

        // 内側面は法線が中心向きになるようにする ('inward')
        static void AddSide(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int> triangles,
                            float radius, float bottom, float top, bool inward)
        {
            int baseIndex = vertices.Count;
            float circumference = Mathf.PI * 2f * radius;
            for (int s = 0; s <= Segments; s++)
            {
                float angle = s * Mathf.PI * 2f / Segments;
                var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 normal = inward ? -dir : dir;
                vertices.Add(dir * radius + Vector3.up * bottom);
                vertices.Add(dir * radius + Vector3.up * top);
                normals.Add(normal); normals.Add(normal);
                // U は円周に沿った長さ、V は高さ
                float u = circumference * s / Segments * UvScale;
                uvs.Add(new Vector2(u, bottom * UvScale));
                uvs.Add(new Vector2(u, top * UvScale));
            }
            for (int s = 0; s < Segments; s++)
            {
                int a = baseIndex + s * 2;      // 下
                int b = baseIndex + s * 2 + 1;  // 上
                int c = baseIndex + s * 2 + 2;
                int d = baseIndex + s * 2 + 3;
                // Quad order is bottom s, bottom s+1, top s+1, top s; the outer wall is flipped so
                // its triangles face outward, and the inner wall keeps the order that faces the
                // centre.
                AddQuad(triangles, a, c, d, b, !inward);
            }
        }

        static void AddQuad(List<int> triangles, int p0, int p1, int p2, int p3, bool flip)
        {
            // Flipping swaps the second and third index of each triangle, which reverses the
            // winding and so the side that gets drawn.
            if (flip)
                triangles.AddRange(new[] { p0, p2, p1, p0, p3, p2 });
            else
                triangles.AddRange(new[] { p0, p1, p2, p0, p2, p3 });
        }
    }
}
