/*
 * Builds the VanillaZone of each root whose ground must partly stay vanilla: the band up to a set
 * height above the Kiln entrance campfire, the Citadel below that same height and near its summit,
 * the Citadel's outer wall beyond a radius from its axis, and Nadir's start area and goal gate.
 * The Kiln and Nadir zones keep every collider or renderer that touches their area as it is. The
 * Citadel zones keep only what lies wholly inside: a collider that straddles the boundary is
 * converted but SafeAt makes contact on its safe part harmless, and its meshes are split so that
 * only the safe triangles keep the vanilla look. CitadelDrowsy measures the same Citadel: the
 * wall is "Gloom Temple/Temple_Model" beside segment 4's parent, its position is the axis, the
 * summit is the last progress point.
 */
using System;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround;

/// <summary>
/// The parts of the Kiln, Citadel and Nadir that keep vanilla behaviour and looks.
/// </summary>
internal static class VanillaZones
{
    private const string OuterWallName = "Gloom Temple";
    private const string WallModelName = "Temple_Model";

    /// <summary>
    /// Ground and rock reaching below SafeHeightAboveCampfire above the Kiln entrance campfire stay
    /// whole and vanilla. Null when the campfire is missing.
    /// </summary>
    public static VanillaZone Kiln(MapHandler map, Transform root)
    {
        var campfire = KilnLava.FindCampfireBeforeKiln(map);
        if (campfire == null)
        {
            Plugin.Log.LogWarning("[VanillaZones] Kiln入口のキャンプファイヤーが見つからないため、バニラのまま残す範囲はありません。");
            return null;
        }
        float top = campfire.transform.position.y + Plugin.KilnSafeHeightAboveCampfire.Value;
        Plugin.Log.LogInfo($"[VanillaZones] Kiln: Y={top:F1}より下に掛かる地面・岩はバニラのまま");
        return Touching(p => p.y < top, bounds => bounds.min.y < top ? "キャンプファイヤーの近く" : null);
    }

    /// <summary>
    /// Below the floor (campfire plus SafeHeightAboveCampfire, as CitadelDrowsy) and from
    /// SummitSafeDepth below the summit up, everything stays vanilla. Null when neither the
    /// campfire nor the summit is found.
    /// </summary>
    public static VanillaZone Citadel(MapHandler map, Transform root)
    {
        if (!TryGetBands(map, out float floor, out float ceiling))
        {
            Plugin.Log.LogWarning("[VanillaZones] Citadelのキャンプファイヤーも頂上も見つからないため、バニラのまま残す範囲はありません。");
            return null;
        }
        Plugin.Log.LogInfo($"[VanillaZones] Citadel: Y={floor:F1}より下とY={ceiling:F1}以上はバニラのまま");
        return Splitting(p => p.y < floor || p.y >= ceiling, bounds => BandReason(bounds, floor, ceiling));
    }

    /// <summary>
    /// The outer wall root ("Gloom Temple"): beyond OuterWallRadius from the axis stays vanilla,
    /// and so do the Citadel's floor and summit bands.
    /// </summary>
    public static VanillaZone CitadelOuterWall(MapHandler map, Transform root)
    {
        TryGetBands(map, out float floor, out float ceiling);
        Transform model = root.Find(WallModelName);
        if (model == null)
        {
            Plugin.Log.LogWarning($"[VanillaZones] {OuterWallName}/{WallModelName}が見つからないため、外壁の外側は残しません。");
            return Citadel(map, root);
        }
        Vector3 axis = model.position;
        float radius = Plugin.CitadelOuterWallRadius.Value;
        Plugin.Log.LogInfo($"[VanillaZones] Citadelの外壁: 軸=({axis.x:F1}, {axis.z:F1}) から{radius:F1}mより外側はバニラのまま");
        return Splitting(p => p.y < floor || p.y >= ceiling || Horizontal(p, axis) > radius,
            bounds => BandReason(bounds, floor, ceiling) ?? (NearestHorizontal(bounds, axis) > radius ? "外壁の外側" : null));
    }

    /// <summary>
    /// The horizontal distance of point from the Citadel axis when t is under the outer wall root,
    /// else null. The debug probe logs it to help choose OuterWallRadius.
    /// </summary>
    public static float? CitadelAxisDistance(Transform t, Vector3 point)
    {
        Transform ruins = FindOuterWall(Singleton<MapHandler>.Instance);
        Transform model = ruins != null ? ruins.Find(WallModelName) : null;
        if (model == null || t == null || !t.IsChildOf(ruins))
        {
            return null;
        }
        return Horizontal(point, model.position);
    }

    /// <summary>
    /// The start area (the spawn point and the interactable objects within StartSearchRadius of
    /// it, in one box widened by StartSafeMargin) and GoalSafeRadius around the goal gate stay
    /// vanilla; whatever touches them stays whole. Null without the Void biome.
    /// </summary>
    public static VanillaZone Nadir(MapHandler map, Transform root)
    {
        var biome = Peak.VoidBiome.instance;
        if (biome == null)
        {
            return null;
        }
        Bounds start = StartArea(biome.GetSpawnPosition(0));
        Transform gate = biome.goalGate;
        bool hasGate = gate != null;
        Vector3 goal = hasGate ? gate.position : Vector3.zero;
        float goalRadius = Plugin.NadirGoalSafeRadius.Value;
        float goalSqr = goalRadius * goalRadius;
        Plugin.Log.LogInfo($"[VanillaZones] Nadir: スタート地点 {start.min}～{start.max}" +
            (hasGate ? $", ゴールの門 {goal} から{goalRadius:F1}m" : ", ゴールの門なし") + " に掛かる地面・岩はバニラのまま");
        return Touching(p => start.Contains(p) || (hasGate && (p - goal).sqrMagnitude <= goalSqr),
            bounds => Overlaps(start, bounds) ? "スタート地点"
                : hasGate && bounds.SqrDistance(goal) <= goalSqr ? "ゴールの門の近く" : null);
    }

    /// <summary>
    /// A zone that keeps whole whatever touches the area: colliders by their bounds, converted
    /// colliders' renderers follow their collider, other renderers stay vanilla when they or the
    /// collider above them touch it.
    /// </summary>
    private static VanillaZone Touching(Func<Vector3, bool> safeAt, Func<Bounds, string> touches)
    {
        return new VanillaZone
        {
            SafeAt = safeAt,
            KeepCollider = (t, bounds) => touches(bounds),
            KeepConvertedRenderer = (t, bounds) => null,
            KeepRenderer = (t, bounds) =>
            {
                Collider owner = t.GetComponentInParent<Collider>(true);
                return touches(bounds) ?? (owner != null ? touches(owner.bounds) : null);
            },
        };
    }

    /// <summary>
    /// A zone that keeps only what lies wholly in the safe area and splits the meshes that
    /// straddle it (KeepConvertedRenderer stays null, so every renderer uses KeepRenderer).
    /// </summary>
    private static VanillaZone Splitting(Func<Vector3, bool> safeAt, Func<Bounds, string> wholly)
    {
        KeepVanillaCheck keep = (t, bounds) => wholly(bounds);
        return new VanillaZone { SplitMeshes = true, SafeAt = safeAt, KeepCollider = keep, KeepRenderer = keep };
    }

    /// <summary>
    /// The Citadel's floor and ceiling as CitadelDrowsy sets them. A missing campfire or summit
    /// gives an infinite value (no band); false when both are missing.
    /// </summary>
    private static bool TryGetBands(MapHandler map, out float floor, out float ceiling)
    {
        var campfire = KilnLava.FindCampfireBeforeKiln(map);
        floor = campfire != null
            ? campfire.transform.position.y + Plugin.KilnSafeHeightAboveCampfire.Value
            : float.NegativeInfinity;
        var progress = Singleton<MountainProgressHandler>.Instance;
        var points = progress != null ? progress.progressPoints : null;
        ceiling = points != null && points.Length > 0 && points[points.Length - 1] != null
            ? points[points.Length - 1].transform.position.y - Plugin.CitadelSummitSafeDepth.Value
            : float.PositiveInfinity;
        return campfire != null || !float.IsPositiveInfinity(ceiling);
    }

    private static string BandReason(Bounds bounds, float floor, float ceiling)
    {
        if (bounds.max.y < floor)
        {
            return "キャンプファイヤーの近く";
        }
        return bounds.min.y >= ceiling ? "頂上の近く" : null;
    }

    /// <summary>
    /// The outer wall root beside segment 4's parent, as CitadelDrowsy finds it; null if absent.
    /// </summary>
    private static Transform FindOuterWall(MapHandler map)
    {
        int index = (int)Segment.TheKiln;
        if (map == null || index >= map.segments.Length || map.segments[index].segmentParent == null)
        {
            return null;
        }
        Transform parent = map.segments[index].segmentParent.transform.parent;
        return parent != null ? parent.Find(OuterWallName) : null;
    }

    private static float Horizontal(Vector3 point, Vector3 axis)
    {
        return new Vector2(point.x - axis.x, point.z - axis.z).magnitude;
    }

    /// <summary>
    /// The horizontal distance from the axis to the nearest point of the bounds; 0 when the axis
    /// passes through them.
    /// </summary>
    private static float NearestHorizontal(Bounds bounds, Vector3 axis)
    {
        float dx = Mathf.Max(0f, Mathf.Max(bounds.min.x - axis.x, axis.x - bounds.max.x));
        float dz = Mathf.Max(0f, Mathf.Max(bounds.min.z - axis.z, axis.z - bounds.max.z));
        return new Vector2(dx, dz).magnitude;
    }

    /// <summary>
    /// One box around the spawn point and the solid colliders of interactable objects (not
    /// characters, vines or bridges, which this row converts) within StartSearchRadius of it,
    /// widened by StartSafeMargin on every side.
    /// </summary>
    private static Bounds StartArea(Vector3 spawn)
    {
        var area = new Bounds(spawn, Vector3.zero);
        float search = Plugin.NadirStartSearchRadius.Value;
        foreach (var collider in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (collider.isTrigger || !collider.gameObject.scene.IsValid()
                || collider.GetComponentInParent<IInteractible>(true) == null
                || collider.GetComponentInParent<Character>(true) != null
                || collider.GetComponentInParent<JungleVine>(true) != null
                || collider.GetComponentInParent<BreakableBridge>(true) != null
                || collider.bounds.SqrDistance(spawn) > search * search)
            {
                continue;
            }
            area.Encapsulate(collider.bounds);
        }
        return new Bounds(area.center, area.size + Vector3.one * (2f * Plugin.NadirSafeMargin.Value));
    }

    private static bool Overlaps(Bounds area, Bounds other)
    {
        return other.min.x <= area.max.x && other.max.x >= area.min.x && other.min.y <= area.max.y
            && other.max.y >= area.min.y && other.min.z <= area.max.z && other.max.z >= area.min.z;
    }
}
