/*
 * Hides the ground of every map segment once per map while the Groundless setting is on, and puts
 * back all of it on a map change or when the setting is turned off. Tick drives the whole flow. It
 * resets per-map state when the MapHandler instance changes, calls Apply ApplyDelay seconds after
 * a local character first exists, fires any pending shelf spawn, and then runs the abyss death
 * check and the cleanup. Apply and its helpers record every collider, renderer and water zone they
 * disable, and every object they create, in static lists. Restore uses those lists to undo the
 * changes. The abyss height comes from the lowest scene spawn point minus a configured depth, and
 * it is cached per map.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround
{
    /// <summary>
    /// 各セグメントの地形の地面を取り除く高難易度モードのGroundlessです。
    /// 代わりに足場や台座、カルデラの浮き岩を置き、奈落に落ちた物を片付けます。
    /// </summary>
    internal static class Groundless
    {
        /// <summary>
        /// Volcano rocks carry this tag. IsRemovedGround leaves them out, RemoveLavaRocks handles
        /// them on its own, and the created step rocks copy the tag.
        /// </summary>
        private const string RockTag = "Stone1";
        /// <summary>
        /// Time in seconds between the first Tick that has both a map and a local character, and
        /// the call to Apply.
        /// </summary>
        private const float ApplyDelay = 2f;
        /// <summary>
        /// ShelfDelay is the wait after ScheduleShelf. ShelfMaxWait caps how long a warp can hold
        /// the spawn back, measured from _shelfSince.
        /// </summary>
        private const float ShelfDelay = 0.6f;
        private const float ShelfMaxWait = 5f;

        /// <summary>
        /// Terrainレイヤーの地面と壁を対象にします。Stone1タグの岩は対象外です。
        /// </summary>
        internal static bool IsRemovedGround(GameObject go) =>
            go.layer == TerrainLayer && !go.CompareTag(RockTag);
        /// <summary>
        /// Resolved once, when the class is initialized. IsRemovedGround compares object layers
        /// against this value.
        /// </summary>
        private static readonly int TerrainLayer = LayerMask.NameToLayer("Terrain");
        /// <summary>
        /// A value of -1 means the apply time is not set yet. It is reset only when the map
        /// changes, so turning the setting back on after a Restore applies again at once.
        /// </summary>
        private static float _applyAt = -1f;
        /// <summary>
        /// The MapHandler the current changes belong to. Any change to it, including a change to
        /// null, triggers Restore and a per-map reset.
        /// </summary>
        private static MapHandler _map;
        private static bool _applied;
        /// <summary>
        /// Everything Restore must re-enable or destroy. Only objects that this code itself changed
        /// or created are added to these lists.
        /// </summary>
        private static readonly List<Collider> _colliders = new List<Collider>();
        private static readonly List<Renderer> _renderers = new List<Renderer>();
        private static readonly List<GameObject> _waters = new List<GameObject>();
        private static readonly List<GameObject> _pedestals = new List<GameObject>();
        private const float PedestalHeight = 2.5f;
        private const float PedestalMargin = 0.6f;
        private const float MaxStatuePartHeight = 8f;
        private const float CleanupInterval = 1f;
        /// <summary>
        /// The earliest time CleanUpAbyss may scan again.
        /// </summary>
        private static float _nextCleanup;
        /// <summary>
        /// The lowest scene spawn point height. It is found lazily and stays null until a spawn
        /// point exists.
        /// </summary>
        private static float? _beachY;
        /// <summary>
        /// Set once the local player has been petrified below the abyss. This stops a kill on every
        /// Tick until the player is above the threshold again.
        /// </summary>
        private static bool _killed;
        /// <summary>
        /// _shelfAt is the due time of a pending shelf, or -1 when none is pending. _shelfSince
        /// marks when it was scheduled, for the warp cap.
        /// </summary>
        private static float _shelfAt = -1f;
        private static float _shelfSince;
        /// <summary>
        /// These keep the result of the one-time shelf prefab search. _shelfBounds is in the prefab
        /// root's local space. _shelfThinAxis is its smallest dimension.
        /// </summary>
        private static bool _searchedShelf;
        private static string _shelfPrefab;
        private static Bounds _shelfBounds;
        private static Vector3 _shelfThinAxis = Vector3.up;
        private static GameObject _lavaExtension;
        private const float LavaOverlap = 5f;
        private static readonly List<GameObject> _stepRocks = new List<GameObject>();

        /// <summary>MapHandlerの入れ替わりや設定の切り替えを検知します。</summary>
        public static void Tick()
        {
            // Unity's overloaded equality means a destroyed MapHandler compares equal to null.
            // Unloading a map therefore also restores and clears state. The shelf search is never
            // reset, so its result carries over to later maps.
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map != _map)
            {
                Restore();
                _map = map;
                _applyAt = -1f;
                _beachY = null;
                _killed = false;
                _shelfAt = -1f;
            }
            if (_map == null)
            {
                return;
            }
            // Turning the setting off restores the map at once. The ghost, abyss and cleanup steps
            // below then stop as well.
            if (!ModState.Groundless)
            {
                if (_applied)
                {
                    Restore();
                }
                return;
            }

            Character local = Character.localCharacter;
            if (local == null)
            {
                return;
            }
            // The delay only starts once a local character exists. Apply therefore runs ApplyDelay
            // seconds after the player appears, not after the map loads.
            if (_applyAt < 0f)
            {
                _applyAt = Time.time + ApplyDelay;
            }
            if (!_applied && Time.time >= _applyAt)
            {
                Apply(_map);
            }
            // Example: ScheduleShelf at t=10 makes the shelf due at 10.6. If the player is still
            // warping, it waits until the warp ends or until t passes 15. A dead player gets no
            // shelf, but the schedule is still cleared.
            if (_shelfAt >= 0 && Time.time >= _shelfAt)
            {
                if (!local.warping || Time.time - _shelfSince > ShelfMaxWait)
                {
                    _shelfAt = -1f;
                    if (!local.data.dead)
                    {
                        SpawnShelfUnder(local);
                    }
                }
            }
            // These three run on every Tick that has a local character, even before Apply has run.
            GroundlessGhost.Tick();
            CheckAbyss(local);
            CleanUpAbyss();
        }

        /// <summary>浜辺で始まったとき、自分の足元に足場を出します。</summary>
        public static void OnBeachStart(Character character)
        {
            // This path spawns at once and does not go through the ShelfDelay schedule.
            if (ModState.Groundless && character.IsLocal)
            {
                SpawnShelfUnder(character);
            }
        }

        /// <summary>少し待ってから足場を出す予約をします。ワープ中はワープが終わるまで(最長で一定時間)待ちます。</summary>
        public static void ScheduleShelf()
        {
            if (!ModState.Groundless)
            {
                return;
            }
            // Only one shelf can be pending. A second call before it fires pushes the time back
            // and restarts the warp cap.
            _shelfAt = Time.time + ShelfDelay;
            _shelfSince = Time.time;
        }

        /// <summary>
        /// 棚キノコの足場を足の下に作ります。薄い向きを上に向け、
        /// 上面が足元の床の高さに来るように置きます。
        /// </summary>
        private static void SpawnShelfUnder(Character character)
        {
            // The search runs only once, so after a failed search no shelf ever appears for the
            // rest of the session.
            if (!FindShelf())
            {
                return;
            }
            Rigidbody rig = character.GetBodypartRig(BodypartType.Hip);
            float feet = Mathf.Min(
                character.GetBodypartRig(BodypartType.Foot_L).position.y,
                character.GetBodypartRig(BodypartType.Foot_R).position.y);
            // The floor starts just below the lower foot. A terrain hit within 4 m under the hip
            // raises it, but never lowers it. Example: feet at 10.0 and a hit at 10.3 give a floor
            // of 10.3. A hit at 8.0 gives a floor of 9.95.
            float floor = feet - 0.05f;
            if (Physics.Raycast(rig.position, Vector3.down, out RaycastHit hit, 4f,
                HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                floor = Mathf.Max(hit.point.y, floor);
            }
            // This first turns the thin axis upward and then applies a random yaw, so the flat
            // face stays horizontal whatever the yaw.
            Quaternion rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                * Quaternion.FromToRotation(_shelfThinAxis, Vector3.up);
            // The rotated box is measured from the prefab origin. This lets pos shift the origin
            // so that the box center sits under the hip and its top lies at the floor. Example: a
            // center of (0.2,_,-0.1), max.y of 0.3, hip at (5,_,7) and floor 10 give pos (4.8,
            // 9.7, 7.1).
            Bounds bounds = RotatedBounds(_shelfBounds, rot);
            Vector3 pos = new Vector3(rig.position.x - bounds.center.x,
                floor - bounds.max.y, rig.position.z - bounds.center.z);
            // The spawn is a network instantiation by resource path. It uses the same "0_Items/"
            // path that FindShelf verified with Resources.Load.
            Photon.Pun.PhotonNetwork.Instantiate("0_Items/" + _shelfPrefab, pos, rot, 0);
            Plugin.Log.LogInfo($"[Groundless] {character.characterName}の足元に棚キノコを出しました: {pos}");
        }

        /// <summary>
        /// Finds the first item whose ShelfShroom has an instantiateOnBreak prefab, then checks
        /// that the prefab loads. From its solid colliders it builds bounds in the prefab's local
        /// space. The result is cached after the first call, whether the search succeeded or
        /// failed.
        /// </summary>
        private static bool FindShelf()
        {
            if (_searchedShelf)
            {
                return _shelfPrefab != null;
            }
            _searchedShelf = true;
            foreach (Item item in SingletonAsset<ItemDatabase>.Instance.itemLookup.Values)
            {
                if (item != null && item.TryGetComponent(out ShelfShroom shelf) &&
                    shelf.instantiateOnBreak != null)
                {
                    _shelfPrefab = shelf.instantiateOnBreak.name;
                    break;
                }
            }
            GameObject prefab = _shelfPrefab != null
                ? Resources.Load<GameObject>("0_Items/" + _shelfPrefab) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning(
                    $"[Groundless] 棚キノコの足場が見つかりません({_shelfPrefab ?? "なし"})。足場は出ません。");
                _shelfPrefab = null;
                return false;
            }
            bool any = false;
            // Each collider's local box goes to world space through its own transform and then
            // into the prefab root's space. This makes the bounds independent of where the prefab
            // asset sits.
            Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger)
                {
                    continue;
                }
                Bounds local;
                switch (c)
                {
                    // Only these collider types add to the bounds. A sphere counts as a cube of
                    // its diameter, and a capsule as a cube with sides equal to its height.
                    case BoxCollider b: local = new Bounds(b.center, b.size); break;
                    case MeshCollider m when m.sharedMesh != null: local = m.sharedMesh.bounds; break;
                    case SphereCollider s: local = new Bounds(s.center, Vector3.one * s.radius * 2f); break;
                    case CapsuleCollider cap: local = new Bounds(cap.center, Vector3.one * cap.height); break;
                    default: continue;
                }
                Matrix4x4 colliderToPrefab = toLocal * c.transform.localToWorldMatrix;
                foreach (Vector3 corner in Corners(local))
                {
                    Vector3 point = colliderToPrefab.MultiplyPoint3x4(corner);
                    // The first corner seeds the box. Encapsulating into the default Bounds would
                    // wrongly pull in the origin.
                    if (!any)
                    {
                        _shelfBounds = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        _shelfBounds.Encapsulate(point);
                    }
                }
            }
            Vector3 size = _shelfBounds.size;
            // The smallest extent is taken as the thin axis, and ties prefer x, then y. Example: a
            // size of (2, 0.3, 2) gives up, and (0.3, 2, 2) gives right.
            _shelfThinAxis = size.x <= size.y && size.x <= size.z ? Vector3.right
                : size.y <= size.z ? Vector3.up : Vector3.forward;
            Plugin.Log.LogInfo(
                $"[Groundless] 棚キノコの足場: {_shelfPrefab} (大きさ{size}, 薄い向き{_shelfThinAxis})");
            return true;
        }

        /// <summary>
        /// Bit 0 of i selects x, bit 1 selects y and bit 2 selects z, with each bit choosing min or
        /// max. Example: i=5 (binary 101) gives (max.x, min.y, max.z).
        /// </summary>
        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            for (int i = 0; i < 8; i++)
            {
                yield return new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
            }
        }

        /// <summary>
        /// All eight corners are rotated about the origin, not about the box center. The result is
        /// the axis-aligned box around the rotated box, which can be larger than the original.
        /// </summary>
        private static Bounds RotatedBounds(Bounds local, Quaternion rotation)
        {
            Bounds rotated = new Bounds(rotation * local.center, Vector3.zero);
            foreach (Vector3 corner in Corners(local))
            {
                rotated.Encapsulate(rotation * corner);
            }
            return rotated;
        }

        /// <summary>奈落の底に落ちたら石化して死にます(高さのしきい値を設定で決められます)。</summary>
        private static void CheckAbyss(Character local)
        {
            if (local.data.dead)
            {
                return;
            }
            float? abyssY = AbyssY();
            // While the abyss height is unknown or the player is above it, the latch is cleared.
            // Falling again later kills the player again.
            if (!abyssY.HasValue || local.Center.y > abyssY.Value)
            {
                _killed = false;
                return;
            }
            if (_killed)
            {
                return;
            }
            _killed = true;
            Plugin.Log.LogInfo($"[Groundless] 奈落の底(y={abyssY.Value:F1})で石化しました。");
            // The player is fully petrified first and then killed.
            local.data.SetPetrify(100);
            local.DieInstantly();
        }

        /// <summary>
        /// 奈落の高さ。浜辺のスポーン地点から設定された深さぶん下です。
        /// 虚無が有効なときは、虚無のスポーン地点よりも深さぶん下にします。
        /// </summary>
        private static float? AbyssY()
        {
            if (!_beachY.HasValue)
            {
                float found = float.MaxValue;
                // FindObjectsOfTypeAll also returns assets and inactive objects. The scene check
                // keeps only objects in loaded scenes. If nothing is found, the search repeats on
                // every call until a spawn point exists.
                foreach (SpawnPoint point in Resources.FindObjectsOfTypeAll<SpawnPoint>())
                {
                    if (point != null && point.gameObject.scene.IsValid())
                    {
                        found = Mathf.Min(found, point.transform.position.y);
                    }
                }
                if (found < float.MaxValue)
                {
                    _beachY = found;
                    Plugin.Log.LogInfo(
                        $"[Groundless] 奈落の底: 浜辺のスポーン地点(y={found:F1})の{Plugin.GroundlessAbyssDepth.Value:F0}m下");
                }
            }
            if (!_beachY.HasValue)
            {
                return null;
            }
            // Example: a beach at y=10, a void spawn at y=200 and a depth of 50 give a minimum of
            // 10 and an abyss at -40. A void spawn at -5 would give -55.
            float abyssY = _beachY.Value;
            // 虚無が有効なときは、虚無のスポーン地点より上にならないようにします。
            if (Peak.VoidBiome.VoidBiomeActive && Peak.VoidBiome.instance != null)
            {
                abyssY = Mathf.Min(abyssY, Peak.VoidBiome.instance.GetSpawnPosition(0).y);
            }
            return abyssY - Plugin.GroundlessAbyssDepth.Value;
        }

        /// <summary>
        /// Collects the ground colliders under every segment's biome or parent, every campfire and
        /// the void. It hands them to GroundlessGhost and hides their visuals. It then switches off
        /// water zones, beach water and low volcano rocks, and finally builds the replacement
        /// footing.
        /// </summary>
        private static void Apply(MapHandler map)
        {
            // The flag is set before any work, so a later Restore covers whatever had been
            // recorded by that point.
            _applied = true;
            // 各セグメントのバイオーム、キャンプファイヤー、虚無の親から、
            // レイヤーとタグで実際の地面だけを探します。
            HashSet<Transform> roots = new HashSet<Transform>();
            foreach (MapHandler.MapSegment segment in map.segments)
            {
                if (segment.segmentParent != null)
                {
                    Biome biome = segment.segmentParent.GetComponentInParent<Biome>(true);
                    // When segments share a Biome ancestor, it is added only once, because roots
                    // is a set.
                    roots.Add(biome != null ? biome.transform : segment.segmentParent.transform);
                }
                if (segment.segmentCampfire != null)
                {
                    roots.Add(segment.segmentCampfire.transform);
                }
            }
            if (Peak.VoidBiome.instance != null)
            {
                roots.Add(Peak.VoidBiome.instance.transform);
            }
            HashSet<Collider> colliders = new HashSet<Collider>();
            HashSet<Renderer> visuals = new HashSet<Renderer>();
            foreach (Transform root in roots)
            {
                foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
                {
                    // Ground colliders are not disabled here and are not added to _colliders. They
                    // go to GroundlessGhost, which Restore clears. Adding to the set also stops a
                    // collider reached from two roots from being handled twice.
                    if (IsGround(collider) && colliders.Add(collider))
                    {
                        GroundlessGhost.Add(collider);
                        HazardGround.CollectVisuals(collider.gameObject, visuals);
                    }
                }
            }
            foreach (Renderer visual in visuals)
            {
                // Only renderers that are currently enabled are hidden and recorded. Restore
                // therefore never turns on a renderer that was already off.
                if (visual != null && visual.enabled)
                {
                    visual.enabled = false;
                    _renderers.Add(visual);
                }
            }
            foreach (WaterZone zone in Resources.FindObjectsOfTypeAll<WaterZone>())
            {
                // The scene check drops prefab assets, activeSelf skips zones that are already
                // off, and the name prefix skips the mod's own zones.
                if (zone != null && zone.gameObject.scene.IsValid() &&
                    zone.gameObject.activeSelf && !zone.name.StartsWith("DontTouchTheGround_"))
                {
                    zone.gameObject.SetActive(false);
                    _waters.Add(zone.gameObject);
                }
            }
            int shoreCount = 0;
            int waterLayer = LayerMask.NameToLayer("Water");
            // The beach is the first segment's biome or parent. When it is missing, both beach
            // passes loop over empty arrays.
            Transform beach = BeachRoot(map);
            foreach (Renderer renderer in beach != null
                ? beach.GetComponentsInChildren<Renderer>(true)
                : System.Array.Empty<Renderer>())
            {
                // The mod's own objects, disabled renderers and renderers without a material or
                // shader are skipped.
                if (renderer == null || !renderer.enabled ||
                    renderer.name.StartsWith("DontTouchTheGround_") ||
                    renderer.sharedMaterial == null || renderer.sharedMaterial.shader == null ||
                    renderer.sharedMaterial.name.StartsWith("DontTouchTheGround_"))
                {
                    continue;
                }
                // A renderer counts as sea either by the Water layer or by a shader name that
                // contains "Water" in any letter case.
                bool waterMesh = renderer.gameObject.layer == waterLayer ||
                    renderer.sharedMaterial.shader.name.IndexOf("Water",
                        System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (!waterMesh)
                {
                    continue;
                }
                renderer.enabled = false;
                _renderers.Add(renderer);
                // Solid colliders on a hidden sea mesh are switched off too, so players cannot
                // stand on the invisible surface.
                foreach (Collider collider in renderer.GetComponents<Collider>())
                {
                    if (collider.enabled)
                    {
                        collider.enabled = false;
                        _colliders.Add(collider);
                    }
                }
                shoreCount++;
            }
            // A second pass catches Water-layer colliders whose objects had no renderer picked in
            // the pass above.
            foreach (Collider collider in beach != null
                ? beach.GetComponentsInChildren<Collider>(true)
                : System.Array.Empty<Collider>())
            {
                if (collider != null && collider.enabled &&
                    collider.gameObject.layer == waterLayer &&
                    !collider.name.StartsWith("DontTouchTheGround_"))
                {
                    collider.enabled = false;
                    _colliders.Add(collider);
                }
            }
            // Rocks are removed before the path is built. BuildCalderaPath only copies a rock's
            // mesh and materials, so a disabled rock still serves as its source. Pedestals are
            // placed after the ground is hidden.
            int lavaRocks = RemoveLavaRocks(map);
            BuildPedestals();
            BuildCalderaPath(map);
            ExtendCalderaLava(map);
            Plugin.Log.LogInfo(
                $"[Groundless] 地面を消しました: 当たり判定{_colliders.Count}個, 見た目{_renderers.Count}個, 水{_waters.Count}個, 浜辺の海{shoreCount}個, カルデラの赤い岩{lavaRocks}個, 石像の台座{_pedestals.Count}個");
        }

        private static Transform BeachRoot(MapHandler map)
        {
            // With no segments, or no first parent, there is no beach root.
            if (map.segments.Length == 0 || map.segments[0].segmentParent == null)
            {
                return null;
            }
            Biome biome = map.segments[0].segmentParent.GetComponentInParent<Biome>(true);
            return biome != null ? biome.transform : map.segments[0].segmentParent.transform;
        }

        /// <summary>
        /// 火山のStone1タグの岩のうち、上端が設定の高さ以下のものを消します。
        /// 神殿の中の岩は残します。
        /// </summary>
        private static int RemoveLavaRocks(MapHandler map)
        {
            // SegmentGround comes from the volcano segment. Only rocks whose transform it Contains
            // are considered, and nothing happens when it is empty.
            SegmentGround ground = SegmentGround.ForBiome(map, Biome.BiomeType.Volcano);
            if (ground.IsEmpty)
            {
                return 0;
            }
            float top = Plugin.GroundlessLavaRockTop.Value;
            int count = 0;
            HashSet<Renderer> visuals = new HashSet<Renderer>();
            foreach (Transform root in HazardGround.GetBiomeRoots(map, Biome.BiomeType.Volcano))
            {
                foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
                {
                    GameObject go = collider.gameObject;
                    if (collider.isTrigger || !collider.enabled || !go.CompareTag(RockTag) ||
                        !ground.Contains(go.transform) || HasAncestor(go.transform, "LavaTemple"))
                    {
                        continue; // 神殿の中は対象外
                    }
                    // Example: with the setting at 100, a rock whose top is at 98 is removed, and
                    // one whose top is at 105 stays.
                    if (TopOf(collider) > top)
                    {
                        continue;
                    }
                    collider.enabled = false;
                    _colliders.Add(collider);
                    HazardGround.CollectVisuals(go, visuals);
                    count++;
                }
            }
            foreach (Renderer visual in visuals)
            {
                if (visual != null && visual.enabled)
                {
                    visual.enabled = false;
                    _renderers.Add(visual);
                }
            }
            return count;
        }

        private static bool HasAncestor(Transform t, string name)
        {
            // The check starts at t itself, so an object named LavaTemple counts as its own
            // ancestor.
            for (Transform p = t; p != null; p = p.parent)
            {
                if (p.name == name)
                {
                    return true;
                }
            }
            return false;
        }

        private static float TopOf(Collider collider)
        {
            // For mesh and box colliders, the top is the highest of the eight transformed local
            // corners. Any other type leaves a zero-size box, which falls back to the collider's
            // world bounds.
            Bounds local = collider is MeshCollider m && m.sharedMesh != null
                ? m.sharedMesh.bounds : collider is BoxCollider b ? new Bounds(b.center, b.size)
                : new Bounds(Vector3.zero, Vector3.zero);
            // A zero size is the fallback signal. A box collider whose size is zero also takes
            // this path.
            if (local.size == Vector3.zero)
            {
                return collider.bounds.max.y;
            }
            float top = float.MinValue;
            Matrix4x4 toWorld = collider.transform.localToWorldMatrix;
            foreach (Vector3 corner in Corners(local))
            {
                top = Mathf.Max(top, toWorld.MultiplyPoint3x4(corner).y);
            }
            return top;
        }

        /// <summary>
        /// 橋の先からカルデラのキャンプファイヤーまで、足場になる岩を並べます。
        /// キャンプファイヤーの下とまわりにも岩を置きます。
        /// </summary>
        private static void BuildCalderaPath(MapHandler map)
        {
            // 火山のセグメント(セグメント4を除く)のうち、最後に見つかったキャンプファイヤーを使います。
            Campfire campfire = null;
            // The loop keeps overwriting, so the campfire of the last volcano segment with one is
            // used, with index 4 skipped.
            for (int i = 0; i < map.segments.Length; i++)
            {
                if (map.segments[i].biome == Biome.BiomeType.Volcano &&
                    i != (int)Segment.TheKiln && map.segments[i].segmentCampfire != null)
                {
                    campfire = map.segments[i].segmentCampfire.GetComponentInChildren<Campfire>(true);
                }
            }
            // Stone1タグの岩の読み取り可能な形と材質を使って、Groundlessで消えない専用オブジェクトを作ります。
            Mesh rock = null;
            Material[] rockMaterials = null;
            foreach (Transform root in HazardGround.GetBiomeRoots(map, Biome.BiomeType.Volcano))
            {
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    // After the first match, rock is no longer null and the remaining transforms
                    // are passed over. Only one mesh is ever used.
                    if (rock == null && t.CompareTag(RockTag) &&
                        t.TryGetComponent(out MeshFilter mf) && mf.sharedMesh != null &&
                        t.TryGetComponent(out MeshRenderer mr) && mf.sharedMesh.isReadable)
                    {
                        rock = mf.sharedMesh;
                        rockMaterials = mr.sharedMaterials;
                    }
                }
            }
            if (campfire == null || rock == null)
            {
                Plugin.Log.LogWarning(
                    $"[Groundless] カルデラの浮き岩を置けません(キャンプファイヤー{campfire != null}, 岩{rock != null})。");
                return;
            }
            Vector3 center = campfire.transform.position;
            // The path starts at a configured offset from the campfire and runs straight to its
            // center.
            Vector3 start = center + new Vector3(
                Plugin.GroundlessPathStartX.Value, Plugin.GroundlessPathStartY.Value,
                Plugin.GroundlessPathStartZ.Value);
            float spacing = Plugin.GroundlessStepSpacing.Value;
            float distance = Vector3.Distance(start, center);
            // The rocks exclude both ends. Example: a distance of 50 with spacing 5 gives
            // floor(10)-1=9 rocks, at fractions 1/10 to 9/10, which is every 5 m. A distance of 7
            // gives 0 rocks.
            int count = Mathf.Max(0, Mathf.FloorToInt(distance / spacing) - 1);
            for (int i = 1; i <= count; i++)
            {
                Vector3 top = Vector3.Lerp(start, center, i / (float)(count + 1));
                AddStepRock(rock, rockMaterials, top, Plugin.GroundlessStepRockSize.Value, i);
            }
            // キャンプファイヤーの炎の下あたりにも1つ置いて、橋からここまで歩いて来られるようにします。
            float campfireRockSize = Plugin.GroundlessCampfireRockSize.Value;
            // The indexes 1000 and 2000+i only feed the yaw formula in AddStepRock, so each rock
            // is turned differently.
            AddStepRock(rock, rockMaterials, center - Vector3.up * 0.05f, campfireRockSize, 1000);
            // 炎のまわりにも足場を置きます。
            float ringRadius = Plugin.GroundlessCampfireRingRadius.Value;
            for (int i = 0; i < 6; i++)
            {
                // Six rocks sit at 60-degree steps around the fire. Their tops are 0.5 m below its
                // center.
                float angle = i * Mathf.PI * 2f / 6f;
                Vector3 top = center + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * ringRadius
                    - Vector3.up * 0.5f;
                AddStepRock(rock, rockMaterials, top, Plugin.GroundlessStepRockSize.Value, 2000 + i);
            }
            Plugin.Log.LogInfo(
                $"[Groundless] カルデラの浮き岩: 橋の先{start}→キャンプファイヤー{center} ({distance:F0}m)に{count}個, キャンプファイヤーまわりに7個");
        }

        /// <summary>
        /// カルデラの溶岩池を複製してz方向に伸ばし、設定されたz座標まで溶岩を延長します。
        /// 複製は元の溶岩池の端に少し重ねて置きます。
        /// </summary>
        private static void ExtendCalderaLava(MapHandler map)
        {
            Lava lava = null;
            foreach (Transform root in HazardGround.GetBiomeRoots(map, Biome.BiomeType.Volcano))
            {
                foreach (Lava found in root.GetComponentsInChildren<Lava>(true))
                {
                    if (!found.isKiln && found.TryGetComponent<Animator>(out _))
                    {
                        lava = found; // キルン以外でAnimatorが付いている溶岩
                        break;
                    }
                }
                if (lava != null)
                {
                    break;
                }
            }
            // TryMeshBounds leaves out mesh parts taller than MaxStatuePartHeight here as well, so
            // a very tall lava mesh yields no bounds and no extension.
            if (lava == null || !TryMeshBounds(lava.transform, out Bounds bounds, out _))
            {
                Plugin.Log.LogWarning("[Groundless] カルデラのマグマが見つからないため、延長しません。");
                return;
            }
            float edge = Plugin.GroundlessLavaEndZ.Value;
            // The copy starts LavaOverlap metres inside the far edge of the pool, so there is no
            // gap between the two.
            float wall = bounds.max.z - LavaOverlap;
            if (edge <= bounds.max.z)
            {
                return;
            }
            // The copy becomes a child of the original lava and keeps its world pose. Every
            // Behaviour except Lava is then removed, which drops the Animator and any other
            // scripts. Destroy takes effect at the end of the frame.
            GameObject extension = UnityEngine.Object.Instantiate(
                lava.gameObject, lava.transform, true);
            extension.name = "DontTouchTheGround_LavaExtension";
            foreach (Behaviour copied in extension.GetComponentsInChildren<Behaviour>(true))
            {
                if (copied is not Lava)
                {
                    UnityEngine.Object.Destroy(copied);
                }
            }
            Vector3 localScale = extension.transform.localScale;
            // Local z is scaled by the ratio of the wanted length to the world z size. Example: a
            // size.z of 40, max.z of 100 and an edge of 160 give a wall of 95 and a length of 65,
            // so z is scaled by 1.625.
            extension.transform.localScale = new Vector3(
                localScale.x, localScale.y,
                localScale.z * (edge - wall) / Mathf.Max(0.01f, bounds.size.z));
            if (TryMeshBounds(extension.transform, out Bounds extended, out _))
            {
                // 伸ばした溶岩の手前の端(min)をwallに合わせます。
                extension.transform.position += new Vector3(0, 0, wall - extended.min.z);
            }
            // The copy could start inactive if the source was inactive, because the search
            // included inactive objects.
            extension.SetActive(true);
            _lavaExtension = extension;
            Plugin.Log.LogInfo(
                $"[Groundless] カルデラのマグマをz={edge:F0}まで延長しました(元はz={bounds.min.z:F0}～{bounds.max.z:F0}, 向き{lava.transform.eulerAngles})");
        }

        /// <summary>
        /// Builds a rock on the Map layer, so IsRemovedGround never matches it. The widest
        /// horizontal side equals width and the height is a third of width. Example: a mesh of
        /// (4,2,6) with width 3 gives a scale of 0.5 and a thickness of 0.5.
        /// </summary>
        private static void AddStepRock(Mesh mesh, Material[] materials, Vector3 top, float width, int index)
        {
            GameObject copy = new GameObject("DontTouchTheGround_StepRock")
            {
                layer = LayerMask.NameToLayer("Map")
            };
            copy.tag = RockTag;
            copy.AddComponent<MeshFilter>().sharedMesh = mesh;
            copy.AddComponent<MeshRenderer>().sharedMaterials = materials;
            MeshCollider collider = copy.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;
            Vector3 size = mesh.bounds.size;
            float scale = width / Mathf.Max(0.01f, Mathf.Max(size.x, size.z));
            float thickness = width / 3f / Mathf.Max(0.01f, size.y);
            copy.transform.localScale = new Vector3(scale, thickness, scale);
            // The yaw is index times 137.5 degrees, wrapped. Example: indexes 1, 2 and 3 give
            // 137.5, 275 and 52.5 degrees.
            copy.transform.rotation = Quaternion.Euler(0, (index * 137.5f) % 360f, 0);
            // The mesh's top-center point is scaled and rotated, then subtracted from the
            // position. That point then lands exactly on top.
            Vector3 rotatedTop = copy.transform.rotation * Vector3.Scale(
                new Vector3(mesh.bounds.center.x, mesh.bounds.max.y, mesh.bounds.center.z),
                copy.transform.localScale);
            copy.transform.position = top - rotatedTop;
            _stepRocks.Add(copy);
        }

        /// <summary>
        /// 地面が消えて浮いた宝箱と石像の下に、消えない台座(立方体)を置きます。
        /// 台座はいつもの床と同じレイヤーに入れ、元の物と同じ親の下に置きます。
        /// </summary>
        private static void BuildPedestals()
        {
            // Chests, scout statues and every child of an amulet spawner are gathered into a set,
            // so a transform found twice gets one pedestal.
            HashSet<Transform> statues = new HashSet<Transform>();
            foreach (RespawnChest chest in Resources.FindObjectsOfTypeAll<RespawnChest>())
            {
                if (chest != null && chest.gameObject.scene.IsValid())
                {
                    statues.Add(chest.transform);
                }
            }
            foreach (Peak.ScoutStatue statue in Resources.FindObjectsOfTypeAll<Peak.ScoutStatue>())
            {
                if (statue != null && statue.gameObject.scene.IsValid())
                {
                    statues.Add(statue.transform);
                }
            }
            foreach (Peak.PropSpawner_AmuletStatues spawner in
                Resources.FindObjectsOfTypeAll<Peak.PropSpawner_AmuletStatues>())
            {
                if (spawner != null && spawner.gameObject.scene.IsValid())
                {
                    foreach (Transform child in spawner.transform)
                    {
                        statues.Add(child);
                    }
                }
            }
            int mapLayer = LayerMask.NameToLayer("Map");
            foreach (Transform statue in statues)
            {
                // A statue with no mesh renderer short enough to count gets no pedestal.
                if (TryMeshBounds(statue, out Bounds shape, out Material board))
                {
                    GameObject pedestal = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    pedestal.name = "DontTouchTheGround_StatuePedestal";
                    pedestal.layer = mapLayer;
                    pedestal.transform.SetParent(statue.parent, true);
                    // The pedestal is 1.2 m wider than the statue's larger horizontal side. Its
                    // center is 1.25 m below the statue's lowest point, and with a height of 2.5
                    // its top lies at that point. Example: a min.y of 20 spans 17.5 to 20.
                    float flat = Mathf.Max(shape.size.x, shape.size.z) + 1.2f;
                    pedestal.transform.position = new Vector3(
                        shape.center.x, shape.min.y - 1.25f, shape.center.z);
                    pedestal.transform.rotation = Quaternion.Euler(0, statue.eulerAngles.y, 0);
                    // The local scale is first reset to one and then divided by the lossy scale,
                    // which cancels the parent's scale. Example: under a parent scaled by 2, a
                    // local x of flat/2 gives a world width of flat.
                    pedestal.transform.localScale = Vector3.one;
                    pedestal.transform.localScale = new Vector3(
                        flat / pedestal.transform.lossyScale.x,
                        PedestalHeight / pedestal.transform.lossyScale.y,
                        flat / pedestal.transform.lossyScale.z);
                    if (board != null)
                    {
                        // The pedestal takes the first material that TryMeshBounds kept. Otherwise
                        // it keeps the cube's default material.
                        pedestal.GetComponent<MeshRenderer>().sharedMaterial = board;
                    }
                    pedestal.SetActive(true);
                    _pedestals.Add(pedestal);
                }
            }
        }

        /// <summary>宝箱・石像の見た目の形。背の高い部品は含めません。</summary>
        private static bool TryMeshBounds(Transform root, out Bounds bounds, out Material material)
        {
            // Builds a world-space box around every MeshRenderer under root that has a mesh. It
            // skips parts whose world height is above MaxStatuePartHeight. Example: a part
            // spanning y 0 to 10 is left out.
            bounds = default;
            material = null;
            bool any = false;
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                Matrix4x4 toWorld = renderer.transform.localToWorldMatrix;
                float lower = float.MaxValue, upper = float.MinValue;
                foreach (Vector3 corner in Corners(filter.sharedMesh.bounds))
                {
                    float y = toWorld.MultiplyPoint3x4(corner).y;
                    lower = Mathf.Min(lower, y);
                    upper = Mathf.Max(upper, y);
                }
                if (upper - lower > MaxStatuePartHeight)
                {
                    continue;
                }
                // The material is taken from the first part that is kept, not from a skipped tall
                // part.
                material ??= renderer.sharedMaterial;
                foreach (Vector3 corner in Corners(filter.sharedMesh.bounds))
                {
                    Vector3 point = toWorld.MultiplyPoint3x4(corner);
                    if (!any)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            return any;
        }

        /// <summary>
        /// Runs at most once per CleanupInterval. It destroys every active rigidbody object below
        /// the abyss that is not part of a Character.
        /// </summary>
        private static void CleanUpAbyss()
        {
            if (Time.time < _nextCleanup)
            {
                return;
            }
            _nextCleanup = Time.time + CleanupInterval;
            float? abyssY = AbyssY();
            if (!abyssY.HasValue)
            {
                return;
            }
            int removed = 0;
            HashSet<GameObject> done = new HashSet<GameObject>();
            foreach (Rigidbody body in UnityEngine.Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (body == null || body.position.y > abyssY.Value ||
                    body.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                // Bodies are grouped by their PhotonView owner object, so an object with several
                // rigidbodies is destroyed once.
                Photon.Pun.PhotonView view = body.GetComponentInParent<Photon.Pun.PhotonView>();
                GameObject go = view != null ? view.gameObject : body.gameObject;
                if (!done.Add(go))
                {
                    continue;
                }
                // A view ID of 0 means the object is not networked, so it is destroyed locally.
                // Networked objects that this client may not destroy are skipped and left for
                // their owner or the master client.
                if (view != null && view.ViewID != 0)
                {
                    // ネットワークオブジェクトは、自分のもの、または持ち主のいない・部屋のものをMasterClientが消します。
                    if (view.IsMine || (Photon.Pun.PhotonNetwork.IsMasterClient &&
                        (view.Owner == null || view.IsRoomView)))
                    {
                        Photon.Pun.PhotonNetwork.Destroy(go);
                        removed++;
                    }
                }
                else
                {
                    UnityEngine.Object.Destroy(go);
                    removed++;
                }
            }
            if (removed > 0)
            {
                Plugin.Log.LogInfo($"[Groundless] 奈落の底に落ちた物を消しました: {removed}個");
            }
        }

        /// <summary>
        /// Ground means a solid Terrain-layer collider without the Stone1 tag and without the mod's
        /// name prefix. It must also not be part of a respawn chest, campfire, luggage or item,
        /// even through an inactive parent.
        /// </summary>
        internal static bool IsGround(Collider collider) =>
            !collider.isTrigger && IsRemovedGround(collider.gameObject) &&
            !collider.name.StartsWith("DontTouchTheGround_") &&
            collider.GetComponentInParent<RespawnChest>(true) == null &&
            collider.GetComponentInParent<Campfire>(true) == null &&
            collider.GetComponentInParent<Luggage>(true) == null &&
            collider.GetComponentInParent<Item>(true) == null;

        /// <summary>
        /// Works only after Apply. It re-enables what was recorded, destroys what was created,
        /// clears GroundlessGhost and empties every list. The null checks skip objects that were
        /// already destroyed, for example along with an unloaded scene.
        /// </summary>
        private static void Restore()
        {
            if (!_applied)
            {
                return;
            }
            foreach (Collider collider in _colliders)
            {
                if (collider != null)
                {
                    collider.enabled = true;
                }
            }
            foreach (Renderer renderer in _renderers)
            {
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }
            foreach (GameObject zone in _waters)
            {
                if (zone != null)
                {
                    zone.SetActive(true);
                }
            }
            if (_lavaExtension != null)
            {
                UnityEngine.Object.Destroy(_lavaExtension);
                _lavaExtension = null;
            }
            foreach (GameObject rock in _stepRocks)
            {
                if (rock != null)
                {
                    UnityEngine.Object.Destroy(rock);
                }
            }
            _stepRocks.Clear();
            foreach (GameObject board in _pedestals)
            {
                if (board != null)
                {
                    UnityEngine.Object.Destroy(board);
                }
            }
            GroundlessGhost.Clear();
            _colliders.Clear();
            _renderers.Clear();
            _waters.Clear();
            _pedestals.Clear();
            // Clearing the flag lets Tick call Apply again. _applyAt is kept, so if its time has
            // passed, Apply runs on the next Tick.
            _applied = false;
            Plugin.Log.LogInfo("[Groundless] 地面を元に戻しました。");
        }
    }
}
