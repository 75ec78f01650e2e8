/*
 * Floods the lowest ground of the Roots biome with a spore lake that floats the local player and
 * builds up the Spores status. Tick runs every frame. It removes the lake when the MapHandler
 * instance changes or the mod becomes inactive, and builds it once a local character exists. Build
 * sizes the lake from the combined bounds of Terrain-layer renderers under the Roots roots, then
 * creates a visual-only plane and a WaterZone. The resulting _water box is shared with FixedTick,
 * which pushes the body up, and with AddSpores, which adds spores at a fixed interval. Rebuild
 * only removes the lake, and the next Tick builds it again.
 */
using BepInEx;
using Peak.Afflictions;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

namespace DontTouchTheGround.HotGround;

/// <summary>
///     Rootsの一番低い地面から水深ぶんの高さまで胞子の湖を張る。浸かっていると胞子が溜まり、身体は浮かされる。
///     湖の広さはRootsの地面(Terrainレイヤー)をまとめた箱から決める。
/// </summary>
internal static class SporeLake
{
    private const string LakeName = "DontTouchTheGround_SporeLake";
    private const float PlaneSize = 10f;          // Unityの平面プリミティブは10m四方
    private const float SporeInterval = 0.25f;
    private const float FloatMargin = 0.5f;       // 浸かっている判定(身体の中心の外側)
    private const float FloatForce = 80f;
    private const float FloatDrag = 0.8f;

    private static MapHandler? _map;
    /// <summary>
    /// Set before Build runs. A build that gives up (no Roots, no ground, depth 0) is therefore not
    /// retried every frame; only Remove clears it.
    /// </summary>
    private static bool _built;
    private static GameObject? _lake;
    private static Material? _material;
    /// <summary>
    /// World-space box from the lake bottom to the water surface, written by Build and read by
    /// FixedTick and AddSpores.
    /// </summary>
    private static Bounds _water;
    /// <summary>
    /// Time.time at which AddSpores may next add spores.
    /// </summary>
    private static float _nextSpores;

    public static void Rebuild()
    {
        Remove();
        // 作り直しは次の Tick で行う
    }

    public static void Tick()
    {
        var map = Singleton<MapHandler>.Instance;
        // A new map, or no map, destroys the lake that belonged to the previous one.
        if (map != _map)
        {
            Remove();
            _map = map;
        }

        if (_map == null)
            return;

        if (!ModState.Active)
        {
            Remove();
            return;
        }

        if (!_built)
        {
            // Building waits for the local character. Until then _built stays false, so the next
            // Tick tries again.
            if (Character.localCharacter == null)
                return;
            _built = true;
            Build(_map);
        }

        AddSpores();
    }

    private static void Build(MapHandler map)
    {
        var rootsIndex = -1;
        // Only the first Roots segment is used.
        for (var i = 0; i < map.segments.Length; i++)
            if (map.segments[i].biome == Biome.BiomeType.Roots)
            {
                rootsIndex = i;
                break;
            }
        if (rootsIndex < 0)
        {
            Plugin.Log.LogInfo("[SporeLake] このマップにRootsはありません。");
            return;
        }

        // Rootsの地面(Terrainレイヤー)の箱をまとめる。最初のルートを湖の親にする
        Bounds? ground = null;
        Transform? parent = null;
        var terrain = LayerMask.NameToLayer("Terrain");
        foreach (var root in HazardGround.GetBiomeRoots(map, Biome.BiomeType.Roots))
        {
            if (parent == null)
                parent = root;
            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.gameObject.layer == terrain)
                {
                    // The first Terrain renderer seeds the box. Encapsulating its own bounds again
                    // leaves it unchanged.
                    var bounds = ground ?? renderer.bounds;
                    bounds.Encapsulate(renderer.bounds);
                    ground = bounds;
                }
        }

        // Rootsの入口(ひとつ前の区間)のキャンプファイヤー。高さをログに出すだけ
        var campfireObject = rootsIndex > 0 ? map.segments[rootsIndex - 1].segmentCampfire : null;
        var campfire = campfireObject != null ? campfireObject.GetComponentInChildren<Campfire>(true) : null;

        if (ground == null || parent == null)
        {
            Plugin.Log.LogWarning("[SporeLake] 湖を張れません: Rootsの地面が見つかりません。");
            return;
        }

        var box = (Bounds)ground;
        // NaN when there is no earlier segment or no campfire. It is only logged.
        var campfireY = campfire != null ? campfire.transform.position.y : float.NaN;
        var depth = Plugin.RootsLakeDepth.Value;
        // 水面の高さは一番低い地面から水深ぶん上
        var level = box.min.y + depth;
        // Zero or negative depth builds nothing, and because _built is already true it is not
        // retried until Remove.
        if (depth <= 0f)
        {
            Plugin.Log.LogInfo("[SporeLake] 水深が0なので湖は張りません。");
            return;
        }

        _material = HazardMaterials.CreateSporeWater(HotRockSource.FindHotMaterial());

        _lake = new GameObject(LakeName);
        // Parenting under the first Roots root keeps the lake's world position, and the lake is
        // destroyed along with that root.
        _lake.transform.SetParent(parent, true);
        var thickness = level - box.min.y;

        // 湖の中心は水深の真ん中
        _lake.transform.position = new Vector3(box.center.x, level - thickness / 2f, box.center.z);
        _water = new Bounds(_lake.transform.position, new Vector3(box.size.x, thickness, box.size.z));

        // 水面(見た目だけ。コライダーは消す)
        var surface = GameObject.CreatePrimitive(PrimitiveType.Plane);
        surface.name = "Surface";
        Object.Destroy(surface.GetComponent<Collider>());
        surface.layer = LayerMask.NameToLayer("Water");
        surface.transform.SetParent(_lake.transform, false);
        surface.transform.position = new Vector3(box.center.x, level, box.center.z);
        // Scales the 10 m plane to the box. A 300 m wide box gives an x scale of 30.
        surface.transform.localScale = new Vector3(box.size.x / PlaneSize, 1f, box.size.z / PlaneSize);
        var surfaceRenderer = surface.GetComponent<MeshRenderer>();
        surfaceRenderer.shadowCastingMode = ShadowCastingMode.Off;
        // Without a material the plane keeps the primitive's default one.
        if (_material != null)
            surfaceRenderer.sharedMaterial = _material;

        // 水域としてWaterZoneを付ける
        var zone = _lake.AddComponent<WaterZone>();
        zone.waterPlane = surfaceRenderer;
        zone.waterDepth = thickness;
        zone.zoneBounds = _water;

        Plugin.Log.LogInfo($"[SporeLake] Rootsに胞子の湖を張りました: 水面Y={level:F1} (一番低い地面Y={box.min.y:F1}から水深{Plugin.RootsLakeDepth.Value:F0}m), " +
                           $"Rootsの地面 Y={box.min.y:F1}〜{box.max.y:F1}, 入口のキャンプファイヤーY={campfireY:F1}, 広さ {box.size.x:F0}×{box.size.z:F0}m, " +
                           $"見た目={(_material != null ? _material.name : "なし")}");
    }

    /// <summary>湖の中にいる間、身体を浮かせる</summary>
    public static void FixedTick()
    {
        var c = Character.localCharacter;
        if (_lake == null || c == null || c.data.dead || !ModState.Active)
            return;
        var p = c.Center;
        // Only the horizontal extent and the surface are checked. The centre counts as submerged
        // up to FloatMargin above the surface, and a centre below the lake bottom but inside its
        // footprint also floats.
        if (p.x < _water.min.x || p.x > _water.max.x || p.z < _water.min.z || p.z > _water.max.z ||
            p.y - FloatMargin > _water.max.y)
            return;

        c.AddForce(Vector3.up * FloatForce, 0.5f, 1f);
        // Resetting sinceGrounded every physics step while floating.
        c.data.sinceGrounded = 0f;
        c.refs.movement.ApplyExtraDrag(FloatDrag, true);
    }

    private static void AddSpores()
    {
        var c = Character.localCharacter;
        if (_lake == null || c == null || c.data.dead || Time.time < _nextSpores)
            return;
        // The timer advances on every check, whether or not the character is in the water. Each
        // pass adds the per-second rate times 0.25, so 2 per second adds 0.5 per pass.
        _nextSpores = Time.time + SporeInterval;

        // 身体の中心・足・頭のどれかが湖の中なら浸かっている
        var p = c.Center;
        // Only the left foot is tested among the feet.
        if (_water.Contains(p) || _water.Contains(c.GetBodypart(BodypartType.Foot_L).transform.position) ||
            _water.Contains(c.GetBodypart(BodypartType.Head).transform.position))
            c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Spores, Plugin.RootsLakeSporesPerSecond.Value * SporeInterval);
    }

    private static void Remove()
    {
        if (_lake != null)
        {
            Object.Destroy(_lake);
            Plugin.Log.LogInfo("[SporeLake] 胞子の湖を消しました。");
        }

        // The runtime material is a separate object that destroying the GameObject does not free,
        // so it is destroyed on its own.
        if (_material != null)
            Object.Destroy(_material);
        _lake = null;
        _material = null;
        _built = false;
    }
}
