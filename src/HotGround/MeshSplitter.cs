/*
 * Sorts a mesh's triangles into safe and deadly groups by checking each triangle's world-space
 * centroid against the caller's predicate. If no triangle is safe it returns NoneSafe, if all are
 * it returns AllSafe, and in both cases cut stays null. Otherwise cut is a copy with twice the
 * submeshes: deadly triangles keep their submesh index and safe ones move to index plus the
 * original count.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DontTouchTheGround.HotGround;

internal static class MeshSplitter
{
    public enum Result { NoneSafe, AllSafe, Split }

    public static Result Split(Mesh mesh, Matrix4x4 localToWorld, Func<Vector3, bool> safeAt, out Mesh cut)
    {
        cut = null;
        Vector3[] vertices = mesh.vertices;
        int subMeshCount = mesh.subMeshCount;

        var deadly = new List<int>[subMeshCount];
        var safe = new List<int>[subMeshCount];
        int safeTriangles = 0, allTriangles = 0;

        for (int sub = 0; sub < subMeshCount; sub++)
        {
            deadly[sub] = new List<int>();
            safe[sub] = new List<int>();

            // A single non-triangle submesh rejects the whole mesh as NoneSafe, even if earlier
            // submeshes were already sorted.
            if (mesh.GetTopology(sub) != MeshTopology.Triangles)
                return Result.NoneSafe;

            int[] indices = mesh.GetTriangles(sub);
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                // The predicate sees world space: local vertices (0,0,0), (3,0,0) and (0,3,0)
                // average to (1,1,0) before the transform.
                Vector3 centroid = localToWorld.MultiplyPoint3x4((vertices[a] + vertices[b] + vertices[c]) / 3f);

                List<int> target = safeAt(centroid) ? safe[sub] : deadly[sub];
                target.Add(a);
                target.Add(b);
                target.Add(c);

                allTriangles++;
                if (target == safe[sub]) safeTriangles++;
            }
        }

        // An empty mesh, with no submeshes or no triangles, also lands here as NoneSafe.
        if (safeTriangles == 0)
            return Result.NoneSafe;

        if (safeTriangles == allTriangles)
            return Result.AllSafe;

        cut = UnityEngine.Object.Instantiate(mesh);
        cut.name = "DontTouchTheGround_" + mesh.name;
        // With 2 original submeshes, deadly triangles go to 0 and 1 and safe ones to 2 and 3.
        cut.subMeshCount = subMeshCount * 2;
        for (int sub = 0; sub < subMeshCount; sub++)
        {
            cut.SetTriangles(deadly[sub], sub, false);
            cut.SetTriangles(safe[sub], subMeshCount + sub, false);
        }
        // SetTriangles runs without bounds updates, so bounds are computed once here after all
        // submeshes are filled.
        cut.RecalculateBounds();
        return Result.Split;
    }
}
