// Stand-in for the game loading a level (namespace StandIn): GameWorld.Reset clears the world's statics, MapBuilder.Build unloads the last map and makes one small map.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    /// <summary>
    /// The world's static state.
    /// </summary>
    public static class GameWorld
    {
        /// <summary>
        /// Forgets every world singleton and static list and the run's settings.
        /// </summary>
        public static void Reset()
        {
            Zorro.Core.Singleton<MapHandler>.ClearInstance();
            Zorro.Core.Singleton<MountainProgressHandler>.ClearInstance();
            Zorro.Core.SingletonAsset<ItemDatabase>.Instance = null;
            Peak.VoidBiome.instance = null;
            Peak.VoidBiome.VoidBiomeActive = false;
            LavaRising.ALL_LAVA.Clear();
            RunSettings.Clear();
            GameUtils.instance = null;
            GUIManager.instance = null;
            DayNightManager.instance = null;
            RootsWind.instance = null;
            Ascents.nightColdRate = 0.01f;
        }
    }

    /// <summary>
    /// Which biome stands in each variable slot of the map, and what else the level holds.
    /// </summary>
    public sealed class MapOptions
    {
        /// <summary>Segment 1: Tropics or Roots.</summary>
        public Biome.BiomeType Tropics = Biome.BiomeType.Tropics;
        /// <summary>Segment 2: Alpine or Mesa.</summary>
        public Biome.BiomeType Alpine = Biome.BiomeType.Alpine;
        /// <summary>Segment 3 (the Caldera): Volcano, or Gloom / GloomRegion.</summary>
        public Biome.BiomeType Caldera = Biome.BiomeType.Volcano;
        /// <summary>Segment 4 (TheKiln): Kiln, Citadel, Tower or Volcano.</summary>
        public Biome.BiomeType Kiln = Biome.BiomeType.Kiln;
        /// <summary>Build the Void (Nadir) with its spawn point.</summary>
        public bool Void;
        /// <summary>The run goes to the Void (VoidBiome.VoidBiomeActive).</summary>
        public bool VoidActive;
        /// <summary>Stone1 rocks on each segment's ground.</summary>
        public int RocksPerSegment = 3;
        /// <summary>Spawn the local Character on the asked biome's ground.</summary>
        public bool SpawnLocal = true;
        /// <summary>The game's hot-rock material (M_Rock_Volcano_Hot) is loaded with this level.</summary>
        public bool HotRockLoaded = true;
        /// <summary>The game's own petrifying stone in the Kiln slot (not on a Volcano).</summary>
        public bool PetrifyStones;
        /// <summary>The beach sea, a Tropics pool (WaterZone), an Alpine respawn chest, scout statue and amulet statue.</summary>
        public bool Landmarks;
    }

    /// <summary>
    /// Handles on what MapBuilder.Build made.
    /// </summary>
    public sealed class BuiltMap
    {
        public MapHandler Map;
        public MapHandler.MapSegment[] Segments;
        /// <summary>The Biome component of each segment, by segment index.</summary>
        public Biome[] Biomes;
        /// <summary>Each segment's ground (Terrain layer), by segment index.</summary>
        public BoxCollider[] Grounds;
        /// <summary>Each segment's Stone1 rocks, by segment index.</summary>
        public List<BoxCollider>[] Rocks;
        public Campfire[] Campfires;
        public Peak.VoidBiome Void;
        public BoxCollider VoidGround;
        public MountainProgressHandler Progress;
        public GameUtils GameUtils;
        public Camera Camera;
        public Character Local;
        public Vector3 LocalFeet;
        /// <summary>The Kiln's rising lava (or Citadel fog), when segment 4 has one.</summary>
        public LavaRising RisingLava;
        /// <summary>With MapOptions.Landmarks: the beach sea, the pool, and the chest and statues.</summary>
        public BoxCollider Sea;
        public WaterZone Pool;
        public List<Transform> Statues = new List<Transform>();

        /// <summary>The first segment with that biome, or -1.</summary>
        public int SegmentOf(Biome.BiomeType biome)
        {
            for (int i = 0; i < Segments.Length; i++)
            {
                if (Segments[i].biome == biome)
                {
                    return i;
                }
            }
            return -1;
        }

        public BoxCollider GroundOf(Biome.BiomeType biome)
        {
            int i = SegmentOf(biome);
            return i < 0 ? (biome == Biome.BiomeType.Void ? VoidGround : null) : Grounds[i];
        }

        public List<BoxCollider> RocksOf(Biome.BiomeType biome)
        {
            int i = SegmentOf(biome);
            return i < 0 ? new List<BoxCollider>() : Rocks[i];
        }
    }

    /// <summary>
    /// Builds one small level as the game would load it:
    /// Map (MapHandler) / Biome_&lt;biome&gt; (Biome) / Segment_&lt;segment&gt; (the segment parent)
    /// with "Ground" on the Terrain layer and "Rock n" tagged Stone1 on the Map layer; the
    /// campfires under Map/Campfires (at the top of their segment); the beach SpawnPoint; the
    /// camera, GameUtils, GUIManager and DayNightManager; the named art placeholders; and the local
    /// Character standing on the ground of the asked biome. A new Build unloads the level the last
    /// one made, as loading a level does.
    /// </summary>
    public static class MapBuilder
    {
        /// <summary>The root objects the last Build made in the scene: the level the next Build unloads.</summary>
        private static readonly List<GameObject> level = new List<GameObject>();

        /// <summary>Ground of each segment: a box this wide and deep, its top at the segment's origin.</summary>
        public static readonly Vector3 GroundSize = new Vector3(80f, 2f, 80f);
        public static readonly Vector3 RockSize = new Vector3(4f, 3f, 4f);
        /// <summary>Where the local character stands from its segment's origin: clear of rocks, temple and campfire.</summary>
        public static readonly Vector3 StandOffset = new Vector3(-20f, 0f, -20f);

        /// <summary>
        /// Where segment i's ground top centre lies: each segment higher and further on.
        /// </summary>
        public static Vector3 SegmentOrigin(int index)
        {
            return new Vector3(0f, 100f * index, 300f * index);
        }

        /// <summary>
        /// Unloads the last Build's level (its objects destroyed at once, OnDisable and OnDestroy
        /// run), then builds the map with the asked biome in its slot (Shore 0; Tropics/Roots 1;
        /// Alpine/Mesa 2; Volcano/Gloom/GloomRegion 3; Kiln/Citadel/Tower 4; Peak 5; Void builds
        /// the Void) and the local character on its ground.
        /// </summary>
        public static BuiltMap Build(Biome.BiomeType biome, MapOptions options = null)
        {
            foreach (GameObject old in level)
            {
                Object.DestroyImmediate(old);
            }
            level.Clear();
            var before = new HashSet<GameObject>(Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            options = options ?? new MapOptions();
            switch (biome)
            {
                case Biome.BiomeType.Tropics:
                case Biome.BiomeType.Roots:
                    options.Tropics = biome;
                    break;
                case Biome.BiomeType.Alpine:
                case Biome.BiomeType.Mesa:
                    options.Alpine = biome;
                    break;
                case Biome.BiomeType.Gloom:
                case Biome.BiomeType.GloomRegion:
                    options.Caldera = biome;
                    break;
                case Biome.BiomeType.Kiln:
                case Biome.BiomeType.Citadel:
                case Biome.BiomeType.Tower:
                    options.Kiln = biome;
                    break;
                case Biome.BiomeType.Void:
                    options.Void = true;
                    break;
            }
            Biome.BiomeType[] order =
            {
                Biome.BiomeType.Shore, options.Tropics, options.Alpine, options.Caldera, options.Kiln, Biome.BiomeType.Peak,
            };

            var built = new BuiltMap
            {
                Segments = new MapHandler.MapSegment[order.Length],
                Biomes = new Biome[order.Length],
                Grounds = new BoxCollider[order.Length],
                Rocks = new List<BoxCollider>[order.Length],
                Campfires = new Campfire[order.Length],
            };
            Art art = CreateArt(options);
            BuildServices(built);

            var mapObject = new GameObject("Map");
            built.Map = mapObject.AddComponent<MapHandler>();
            var campfires = new GameObject("Campfires");
            campfires.transform.SetParent(mapObject.transform, false);
            for (int i = 0; i < order.Length; i++)
            {
                BuildSegment(built, i, order[i], mapObject.transform, campfires.transform, art, options);
            }
            built.Map.segments = built.Segments;

            var spawn = new GameObject("SpawnPoint");
            spawn.transform.SetParent(built.Segments[0].segmentParent.transform, false);
            spawn.transform.position = SegmentOrigin(0) + new Vector3(0f, 0f, -30f);
            spawn.AddComponent<SpawnPoint>();

            BuildProgress(built);
            if (options.Void)
            {
                BuildVoid(built, options, art);
            }
            BuildShelf();
            if (options.Landmarks)
            {
                BuildLandmarks(built, art);
            }

            // The segment the local character stands on (-1 in the Void).
            int localSegment = biome == Biome.BiomeType.Void ? -1 : built.SegmentOf(biome);
            built.LocalFeet = localSegment < 0 && built.Void != null
                ? built.Void.GetSpawnPosition(0)
                : SegmentOrigin(System.Math.Max(localSegment, 0)) + StandOffset;
            built.Map.currentSegment = System.Math.Max(localSegment, 0);
            if (options.SpawnLocal)
            {
                built.Local = Characters.Spawn(built.LocalFeet, true);
            }
            foreach (GameObject made in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (made.transform.parent == null && !before.Contains(made))
                {
                    level.Add(made);
                }
            }
            return built;
        }

        private static void BuildSegment(BuiltMap built, int index, Biome.BiomeType type, Transform map,
            Transform campfires, Art art, MapOptions options)
        {
            Vector3 origin = SegmentOrigin(index);
            var biomeObject = new GameObject("Biome_" + type);
            biomeObject.transform.SetParent(map, false);
            biomeObject.transform.position = origin;
            Biome biome = biomeObject.AddComponent<Biome>();
            biome.biomeType = type;

            var parent = new GameObject("Segment_" + (Segment)index);
            parent.transform.SetParent(biomeObject.transform, false);
            int terrain = LayerMask.NameToLayer("Terrain");
            bool hot = type == Biome.BiomeType.Volcano;
            Material groundMaterial = type == Biome.BiomeType.Peak ? art.PeakGrass : NewMaterial("M_Ground_" + type, art.Shader);
            built.Grounds[index] = Box("Ground", parent.transform, origin - new Vector3(0f, GroundSize.y / 2f, 0f), GroundSize,
                terrain, "Untagged", groundMaterial);

            var rocks = new List<BoxCollider>();
            Material rockMaterial = hot && art.HotRock != null ? art.HotRock : NewMaterial("M_Rock_" + type, art.Shader);
            for (int r = 0; r < options.RocksPerSegment; r++)
            {
                float angle = Mathf.PI * 2f * r / options.RocksPerSegment;
                Vector3 at = origin + new Vector3(Mathf.Cos(angle) * 15f, RockSize.y / 2f, Mathf.Sin(angle) * 15f);
                BoxCollider rock = Box("Rock " + (r + 1), parent.transform, at, RockSize, LayerMask.NameToLayer("Map"), "Stone1", rockMaterial);
                if (hot)
                {
                    // The game's own hot rocks.
                    CollisionModifier modifier = rock.gameObject.AddComponent<CollisionModifier>();
                    modifier.applyEffects = true;
                    modifier.statusType = CharacterAfflictions.STATUSTYPE.Hot;
                    modifier.damage = 0.05f;
                    modifier.cooldown = 1f;
                }
                rocks.Add(rock);
            }
            built.Rocks[index] = rocks;

            var campfireObject = new GameObject("Campfire_" + (Segment)index);
            campfireObject.transform.SetParent(campfires, false);
            campfireObject.transform.position = origin + new Vector3(0f, 0f, 35f);
            built.Campfires[index] = campfireObject.AddComponent<Campfire>();
            Box("Logs", campfireObject.transform, campfireObject.transform.position + new Vector3(0f, 0.25f, 0f),
                new Vector3(2f, 0.5f, 2f), 0, "Untagged", NewMaterial("M_Campfire", art.Shader));

            BuildBiomeProps(built, index, type, biomeObject.transform, parent.transform, origin, art);
            if (index == (int)Segment.Beach)
            {
                Luggage(parent.transform, origin + new Vector3(-30f, 0.5f, 10f), art);
            }
            if (index == (int)Segment.TheKiln && type != Biome.BiomeType.Volcano && options.PetrifyStones)
            {
                // The game's own petrifying stone: climbing it petrifies.
                Box("PetrifyStone", parent.transform, origin + new Vector3(25f, 1f, -25f), new Vector3(2f, 2f, 2f), 0, "Untagged",
                    NewMaterial("M_Rock_Petrify", art.Shader)).gameObject.AddComponent<ClimbModifierSurface>().applyPetrify = true;
            }

            built.Biomes[index] = biome;
            built.Segments[index] = new MapHandler.MapSegment
            {
                biome = type,
                segmentParent = parent,
                segmentCampfire = campfireObject,
                dayNightProfile = ScriptableObject.CreateInstance<DayNightProfile>(),
            };
        }

        /// <summary>
        /// What the code looks for in some biomes: storms, lava, condors, gloom and the Citadel's
        /// temple siblings.
        /// </summary>
        private static void BuildBiomeProps(BuiltMap built, int index, Biome.BiomeType type, Transform biome,
            Transform parent, Vector3 origin, Art art)
        {
            switch (type)
            {
                case Biome.BiomeType.Tropics:
                    Storm(biome, origin, StormVisual.StormType.Phantom);
                    break;
                case Biome.BiomeType.Roots:
                    new GameObject("RootsWind").AddComponent<RootsWind>().transform.SetParent(biome, false);
                    break;
                case Biome.BiomeType.Alpine:
                    Storm(biome, origin, StormVisual.StormType.Snowstorm);
                    Box("RockCold", parent, origin + new Vector3(30f, 1f, -30f), new Vector3(2f, 2f, 2f), 0, "Untagged", art.ColdRock);
                    BuildAlpine(built, index, parent, origin, art);
                    break;
                case Biome.BiomeType.Gloom:
                case Biome.BiomeType.GloomRegion:
                    var field = new GameObject("GloomField");
                    field.transform.SetParent(biome, false);
                    field.AddComponent<StatusFieldGloom>().fieldRadius = 30f;
                    // The frog item the Gloom's frogs are spawned from ("0_Items/Frog"): a body with its tongue.
                    var frog = new GameObject("Frog");
                    frog.AddComponent<Item>();
                    frog.AddComponent<Rigidbody>();
                    frog.AddComponent<Photon.Pun.PhotonView>();
                    frog.AddComponent<FrogTongue>();
                    Engine.AddResource("0_Items/" + frog.name, frog);
                    break;
            }
            if (type == Biome.BiomeType.Volcano)
            {
                AddLava(parent, origin, index == (int)Segment.TheKiln);
                if (index == (int)Segment.Caldera)
                {
                    var nest = new GameObject("CondorNest");
                    nest.transform.SetParent(parent, false);
                    nest.transform.position = origin + new Vector3(-30f, 5f, 0f);
                    var condorObject = new GameObject("Condor");
                    condorObject.transform.SetParent(biome, false);
                    condorObject.transform.position = origin + new Vector3(-30f, 30f, 0f);
                    condorObject.AddComponent<Photon.Pun.PhotonView>();
                    Condor condor = condorObject.AddComponent<Condor>();
                    condor.nest = nest;
                    condor.carryTrigger = new GameObject("CarryTrigger");
                    condor.carryTrigger.transform.SetParent(condorObject.transform, false);
                    condor.carryTrigger.AddComponent<SphereCollider>().isTrigger = true;
                    var eruptions = new GameObject("EruptionSpawner");
                    eruptions.transform.SetParent(biome, false);
                    eruptions.AddComponent<Photon.Pun.PhotonView>();
                    eruptions.AddComponent<EruptionSpawner>();
                    // Its first two children bound the Z range (the segment's ground) where it erupts.
                    foreach (float z in new[] { -GroundSize.z / 2f, GroundSize.z / 2f })
                    {
                        var end = new GameObject(z < 0f ? "ZRangeStart" : "ZRangeEnd");
                        end.transform.SetParent(eruptions.transform, false);
                        end.transform.position = origin + new Vector3(0f, 0f, z);
                    }
                }
            }
            if (index != (int)Segment.TheKiln || type == Biome.BiomeType.Volcano)
            {
                return;
            }
            // The Kiln slot's rising field, and the Citadel's temple beside the segment parent.
            var rising = new GameObject(type == Biome.BiomeType.Tower ? "CitadelFog" : "RisingLava");
            rising.transform.SetParent(biome, false);
            rising.transform.position = origin - new Vector3(0f, 20f, 0f);
            rising.AddComponent<Photon.Pun.PhotonView>();
            built.RisingLava = rising.AddComponent<LavaRising>();
            built.RisingLava.requiredSegment = Segment.TheKiln;
            built.RisingLava.risingFieldType = type == Biome.BiomeType.Tower
                ? LavaRising.RisingFieldType.Citadel
                : LavaRising.RisingFieldType.Water;
            built.RisingLava.startHeight = origin.y - 20f;
            built.RisingLava.endHeight = origin.y + 100f;

            var temple = new GameObject("Gloom Temple");
            temple.transform.SetParent(biome, false);
            temple.transform.position = origin;
            var model = new GameObject("Temple_Model");
            model.transform.SetParent(temple.transform, false);
            // An outer wall ring (four walls) around an inner column, level geometry on the Map layer.
            float r = 30f;
            int mapLayer = LayerMask.NameToLayer("Map");
            Material wall = NewMaterial("M_Temple_Wall", art.Shader);
            Box("Wall N", model.transform, origin + new Vector3(0f, 20f, r), new Vector3(2f * r, 40f, 2f), mapLayer, "Untagged", wall);
            Box("Wall S", model.transform, origin + new Vector3(0f, 20f, -r), new Vector3(2f * r, 40f, 2f), mapLayer, "Untagged", wall);
            Box("Wall E", model.transform, origin + new Vector3(r, 20f, 0f), new Vector3(2f, 40f, 2f * r), mapLayer, "Untagged", wall);
            Box("Wall W", model.transform, origin + new Vector3(-r, 20f, 0f), new Vector3(2f, 40f, 2f * r), mapLayer, "Untagged", wall);
            Box("Column", model.transform, origin + new Vector3(0f, 20f, 0f), new Vector3(6f, 40f, 6f), mapLayer, "Untagged", wall);
        }

        /// <summary>
        /// The Alpine as the game models it: its ground and rocks collide through MeshColliders over
        /// their meshes, an icicle hangs over the ground (a MeshCollider, its "Mesh" look and its
        /// "Box" hit box), and its campfire sits at the top of the segment, above the ground.
        /// </summary>
        private static void BuildAlpine(BuiltMap built, int index, Transform parent, Vector3 origin, Art art)
        {
            built.Grounds[index] = MeshSolid(built.Grounds[index]);
            List<BoxCollider> rocks = built.Rocks[index];
            for (int r = 0; r < rocks.Count; r++)
            {
                rocks[r] = MeshSolid(rocks[r]);
            }
            built.Campfires[index].transform.position += new Vector3(0f, 40f, 0f);

            var icicle = new GameObject("Icicle");
            icicle.transform.SetParent(parent, false);
            icicle.transform.position = origin + new Vector3(10f, 2.7f, -10f);
            icicle.AddComponent<ShakyIcicleIce2>();
            Vector3 size = new Vector3(0.4f, 2f, 0.4f);
            icicle.AddComponent<MeshCollider>().sharedMesh = BoxMesh("Icicle", size);
            var look = new GameObject("Mesh");
            look.transform.SetParent(icicle.transform, false);
            look.AddComponent<MeshFilter>().sharedMesh = icicle.GetComponent<MeshCollider>().sharedMesh;
            look.AddComponent<MeshRenderer>().sharedMaterial = art.ColdRock;
            var hit = new GameObject("Box").AddComponent<BoxCollider>();
            hit.transform.SetParent(icicle.transform, false);
            hit.size = new Vector3(1f, 2f, 1f);
            hit.isTrigger = true;
        }

        /// <summary>
        /// Puts a MeshCollider over the object's mesh in the box's place (its first collider); the
        /// box comes back behind it, disabled, as the handle BuiltMap gives out.
        /// </summary>
        private static BoxCollider MeshSolid(BoxCollider box)
        {
            GameObject go = box.gameObject;
            Vector3 size = box.size;
            Object.DestroyImmediate(box);
            go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            BoxCollider handle = go.AddComponent<BoxCollider>();
            handle.size = size;
            handle.enabled = false;
            return handle;
        }

        private static void Storm(Transform biome, Vector3 origin, StormVisual.StormType type)
        {
            var zone = new GameObject(type + "Zone");
            zone.transform.SetParent(biome, false);
            zone.transform.position = origin + new Vector3(0f, 10f, 0f);
            zone.AddComponent<WindChillZone>().windActive = true;
            var visual = new GameObject("StormVisual");
            visual.transform.SetParent(zone.transform, false);
            visual.AddComponent<StormVisual>().stormType = type;
        }

        private static void AddLava(Transform parent, Vector3 origin, bool kiln)
        {
            var lava = new GameObject("Lava");
            lava.transform.SetParent(parent, false);
            lava.transform.position = origin - new Vector3(0f, 10f, 0f);
            lava.AddComponent<Lava>().isKiln = kiln;
            var collider = lava.AddComponent<BoxCollider>();
            collider.size = new Vector3(200f, 1f, 200f);
            collider.isTrigger = true;
            if (!kiln)
            {
                // The Caldera's pool is animated and drawn.
                lava.AddComponent<Animator>();
                lava.AddComponent<MeshFilter>().sharedMesh = BoxMesh("Lava", collider.size);
                lava.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("W/Lava")) { name = "M_Lava" };
            }
        }

        /// <summary>
        /// The beach sea (Water layer) beyond the Shore ground, a pool with its WaterZone in the
        /// Tropics, and on the Alpine ground a respawn chest, a scout statue and an amulet spawner
        /// with one statue.
        /// </summary>
        private static void BuildLandmarks(BuiltMap built, Art art)
        {
            int water = LayerMask.NameToLayer("Water");
            Material sea = NewMaterial("M_Sea", Shader.Find("W/Water"));
            built.Sea = Box("Sea", built.Segments[0].segmentParent.transform, SegmentOrigin(0) + new Vector3(0f, -1f, -80f),
                new Vector3(200f, 1f, 80f), water, "Untagged", sea);

            var pool = new GameObject("Pool");
            pool.transform.SetParent(built.Segments[1].segmentParent.transform, false);
            pool.transform.position = SegmentOrigin(1) + new Vector3(25f, 0f, -25f);
            built.Pool = pool.AddComponent<WaterZone>();
            BoxCollider plane = Box("WaterPlane", pool.transform, pool.transform.position, new Vector3(10f, 0.1f, 10f), water,
                "Untagged", sea);
            plane.isTrigger = true;
            built.Pool.waterPlane = plane.GetComponent<MeshRenderer>();
            built.Pool.waterDepth = 2f;
            built.Pool.zoneBounds = new Bounds(pool.transform.position - new Vector3(0f, 1f, 0f), new Vector3(10f, 2f, 10f));

            Transform alpine = built.Segments[2].segmentParent.transform;
            Vector3 origin = SegmentOrigin(2);
            Material stone = NewMaterial("M_Statue", art.Shader);
            var chest = new GameObject("RespawnChest");
            chest.transform.SetParent(alpine, false);
            chest.transform.position = origin + new Vector3(25f, 0f, 25f);
            chest.AddComponent<RespawnChest>();
            Box("Chest", chest.transform, chest.transform.position + new Vector3(0f, 0.5f, 0f), new Vector3(1.5f, 1f, 1f), 0,
                "Untagged", NewMaterial("M_Chest", art.Shader));
            var statue = new GameObject("ScoutStatue");
            statue.transform.SetParent(alpine, false);
            statue.transform.position = origin + new Vector3(-25f, 0f, 25f);
            statue.AddComponent<Peak.ScoutStatue>();
            Box("Statue", statue.transform, statue.transform.position + new Vector3(0f, 1.5f, 0f), new Vector3(1f, 3f, 1f), 0,
                "Untagged", stone);
            var spawner = new GameObject("AmuletStatues");
            spawner.transform.SetParent(alpine, false);
            spawner.AddComponent<Peak.PropSpawner_AmuletStatues>();
            BoxCollider amulet = Box("AmuletStatue", spawner.transform, origin + new Vector3(25f, 1f, -25f), new Vector3(1f, 2f, 1f), 0,
                "Untagged", stone);
            built.Statues.Add(chest.transform);
            built.Statues.Add(statue.transform);
            built.Statues.Add(amulet.transform);
        }

        /// <summary>
        /// The mountain's progress points: each campfire, then the summit above the Peak ground.
        /// </summary>
        private static void BuildProgress(BuiltMap built)
        {
            var progress = new GameObject("MountainProgress");
            built.Progress = progress.AddComponent<MountainProgressHandler>();
            var points = new List<Transform>();
            for (int i = 0; i < built.Campfires.Length - 1; i++)
            {
                points.Add(built.Campfires[i].transform);
            }
            var summit = new GameObject("Summit");
            summit.transform.SetParent(progress.transform, false);
            summit.transform.position = SegmentOrigin(built.Segments.Length - 1) + new Vector3(0f, 1f, 0f);
            points.Add(summit.transform);
            built.Progress.progressPoints = points.ToArray();
        }

        private static void BuildVoid(BuiltMap built, MapOptions options, Art art)
        {
            Vector3 origin = new Vector3(0f, -200f, 0f);
            var root = new GameObject("VoidBiome");
            root.transform.position = origin;
            built.Void = root.AddComponent<Peak.VoidBiome>();
            Peak.VoidBiome.VoidBiomeActive = options.VoidActive;
            built.VoidGround = Box("Ground", root.transform, origin - new Vector3(0f, GroundSize.y / 2f, 0f), GroundSize,
                LayerMask.NameToLayer("Terrain"), "Untagged", NewMaterial("M_Ground_Void", art.Shader));
            var spawn = new GameObject("VoidSpawn");
            spawn.transform.SetParent(root.transform, false);
            spawn.transform.position = origin;
            built.Void.spawnPoints = new[] { spawn.transform };
            var gate = new GameObject("GoalGate");
            gate.transform.SetParent(root.transform, false);
            gate.transform.position = origin + new Vector3(0f, 0f, 35f);
            built.Void.goalGate = gate.transform;
            var wall = new GameObject("InvisWall");
            wall.transform.SetParent(root.transform, false);
            wall.AddComponent<VoidInvisWall>();
            Box("Collider", wall.transform, origin + new Vector3(0f, 20f, -40f), new Vector3(80f, 40f, 1f), 0, "Untagged",
                NewMaterial("M_InvisWall", art.Shader)).GetComponent<MeshRenderer>().enabled = false;
            var vine = new GameObject("JungleVine");
            vine.transform.SetParent(root.transform, false);
            vine.AddComponent<JungleVine>();
            Box("VineSegment", vine.transform, origin + new Vector3(10f, 5f, 0f), new Vector3(0.5f, 10f, 0.5f), 0, "Untagged",
                NewMaterial("M_Vine", art.Shader));
            // Rocks on the ground as on each segment, a suitcase near the spawn and a two-plank bridge.
            Material rock = NewMaterial("M_Rock_Void", art.Shader);
            for (int r = 0; r < options.RocksPerSegment; r++)
            {
                float angle = Mathf.PI * 2f * r / options.RocksPerSegment;
                Box("Rock " + (r + 1), root.transform, origin + new Vector3(Mathf.Cos(angle) * 15f, RockSize.y / 2f, Mathf.Sin(angle) * 15f),
                    RockSize, LayerMask.NameToLayer("Map"), "Stone1", rock);
            }
            Luggage(root.transform, origin + new Vector3(-8f, 0.5f, 10f), art);
            var bridge = new GameObject("Bridge");
            bridge.transform.SetParent(root.transform, false);
            bridge.AddComponent<BreakableBridge>();
            Material plank = NewMaterial("M_Plank", art.Shader);
            Box("Plank 1", bridge.transform, origin + new Vector3(24.5f, 0.1f, -20f), new Vector3(1f, 0.2f, 2f), 0, "Untagged", plank);
            Box("Plank 2", bridge.transform, origin + new Vector3(25.5f, 0.1f, -20f), new Vector3(1f, 0.2f, 2f), 0, "Untagged", plank);
        }

        /// <summary>A suitcase lying on the ground (its box on the Terrain layer, as the ground it lies on).</summary>
        private static void Luggage(Transform parent, Vector3 center, Art art)
        {
            Box("Luggage", parent, center, new Vector3(1f, 1f, 1.5f), LayerMask.NameToLayer("Terrain"), "Untagged",
                NewMaterial("M_Luggage", art.Shader)).gameObject.AddComponent<Luggage>();
        }

        /// <summary>
        /// The shelf-mushroom, rescue-hook and banana-peel items in the ItemDatabase, and the shelf the mushroom
        /// leaves (on the Map layer), all prefab assets: the items under "0_Items/<name>", the shelf under
        /// "0_Items/ShelfShroomSpawn" (what Resources.Load and PhotonNetwork.Instantiate find).
        /// </summary>
        private static void BuildShelf()
        {
            var shelf = new GameObject("ShelfShroomSpawn") { layer = LayerMask.NameToLayer("Map") };
            var box = shelf.AddComponent<BoxCollider>();
            box.size = new Vector3(2f, 0.4f, 2f);
            Engine.AddResource("0_Items/" + shelf.name, shelf);

            var item = new GameObject("ShelfShroom");
            Item itemComponent = item.AddComponent<Item>();
            item.AddComponent<ShelfShroom>().instantiateOnBreak = shelf;
            Engine.AddResource("0_Items/" + item.name, item);
            ItemDatabase database = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
            itemComponent.itemID = (ushort)database.itemLookup.Count;
            database.itemLookup[itemComponent.itemID] = itemComponent;

            // The rescue hook, the Grapple runs' item.
            var hook = new GameObject(RunSettings.GRAPPLE_MODE_ITEM);
            Item hookItem = hook.AddComponent<Item>();
            hook.AddComponent<RescueHook>();
            hook.AddComponent<Photon.Pun.PhotonView>();
            Engine.AddResource("0_Items/" + hook.name, hook);
            hookItem.itemID = (ushort)database.itemLookup.Count;
            database.itemLookup[hookItem.itemID] = hookItem;

            // The banana peel, which carries the slip sound.
            var peel = new GameObject("BananaPeel");
            Item peelItem = peel.AddComponent<Item>();
            SFX_Instance slip = ScriptableObject.CreateInstance<SFX_Instance>();
            slip.name = "SFXI Banana Slip";
            peel.AddComponent<BananaPeel>().slipSFX = new[] { slip };
            Engine.AddResource("0_Items/" + peel.name, peel);
            peelItem.itemID = (ushort)database.itemLookup.Count;
            database.itemLookup[peelItem.itemID] = peelItem;
        }

        /// <summary>
        /// The camera, GameUtils (with its PhotonView), GUIManager and DayNightManager, once each.
        /// </summary>
        private static void BuildServices(BuiltMap built)
        {
            if (MainCamera.instance == null)
            {
                var camera = new GameObject("MainCamera");
                camera.tag = "MainCamera";
                camera.AddComponent<Camera>();
                camera.AddComponent<MainCamera>();
            }
            built.Camera = MainCamera.instance.cam;
            if (GameUtils.instance == null)
            {
                var utils = new GameObject("GameUtils");
                utils.AddComponent<Photon.Pun.PhotonView>();
                utils.AddComponent<GameUtils>();
            }
            built.GameUtils = GameUtils.instance;
            if (GUIManager.instance == null)
            {
                var gui = new GameObject("GUIManager");
                GUIManager manager = gui.AddComponent<GUIManager>();
                var heat = new GameObject("HeatSVFX");
                heat.transform.SetParent(gui.transform, false);
                manager.heatSVFX = heat.AddComponent<ScreenVFX>();
                manager.heatSVFX.renderer = heat.AddComponent<MeshRenderer>();
                manager.heatSVFX.renderer.sharedMaterial = new Material(Shader.Find("Screen/Heat")) { name = "M_HeatVFX" };
                manager.heatSVFX.renderer.sharedMaterial.SetColor("_Color", new Color(1f, 0.45f, 0.1f, 0.8f));
                heat.SetActive(false);
            }
            if (DayNightManager.instance == null)
            {
                new GameObject("DayNightManager").AddComponent<DayNightManager>();
            }
            if (GamefeelHandler.instance == null)
            {
                new GameObject("GamefeelHandler").AddComponent<GamefeelHandler>();
            }
        }

        /// <summary>
        /// The art the code looks up by name: blank placeholders of those names (the hot rock with a
        /// colour and a texture, which its saved snapshot needs).
        /// </summary>
        private sealed class Art
        {
            public Shader Shader;
            public Material HotRock;
            public Material ColdRock;
            public Material PeakGrass;
        }

        private static Art CreateArt(MapOptions options)
        {
            var art = new Art { Shader = Shader.Find("W/Peak_Rock") };
            var cracks = new Texture { name = "A_Texture 53" };
            if (options.HotRockLoaded)
            {
                art.HotRock = NewMaterial("M_Rock_Volcano_Hot", art.Shader);
                art.HotRock.SetColor("_BaseColor", new Color(0.6f, 0.25f, 0.1f));
                art.HotRock.SetTexture("_Texture1", cracks);
            }
            NewMaterial("M_Rock_Volcano_Hot_Bridge", art.Shader);
            art.ColdRock = NewMaterial("M_Rock_ice_Cold", art.Shader);
            NewMaterial("M_Rock_ice", art.Shader);
            art.PeakGrass = NewMaterial("M_Peak_Grass", art.Shader);
            // The fog shader has a colour and an opacity.
            Shader fog = Shader.Find("W/Fog");
            Material fogSurface = NewMaterial("FogSurface", fog);
            fogSurface.SetColor("_Color", new Color(0.7f, 0.7f, 0.75f, 0.5f));
            fogSurface.SetFloat("_Opacity", 1f);
            NewMaterial("FogDepth Fade", fog).SetFloat("_Opacity", 1f);

            var effects = new GameObject("Effects");
            foreach (string name in new[] { "GloomSmoke", "Gloom Clouds" })
            {
                var smoke = new GameObject(name);
                smoke.transform.SetParent(effects.transform, false);
                smoke.AddComponent<ParticleSystem>();
                smoke.AddComponent<ParticleSystemRenderer>().sharedMaterial = NewMaterial(name, Shader.Find("Particles/Smoke"));
            }

            var sounds = new GameObject("Sounds");
            sounds.transform.SetParent(effects.transform, false);
            foreach (string name in new[] { "Au_SandLion_Loop1", "Au_Earth_Rumble", "Au_RunLoop_Grass" })
            {
                AudioSource source = sounds.AddComponent<AudioSource>();
                source.clip = AudioClip.Create(name, 44100, 1, 44100, false);
            }
            SFX_Instance sandLion = ScriptableObject.CreateInstance<SFX_Instance>();
            sandLion.name = "SFXI SandLion 1";
            return art;
        }

        private static Material NewMaterial(string name, Shader shader)
        {
            return new Material(shader) { name = name };
        }

        /// <summary>
        /// A box: BoxCollider, MeshFilter with a box mesh of the same bounds, MeshRenderer.
        /// </summary>
        private static BoxCollider Box(string name, Transform parent, Vector3 center, Vector3 size, int layer, string tag,
            Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = center;
            go.layer = layer;
            go.tag = tag;
            var collider = go.AddComponent<BoxCollider>();
            collider.size = size;
            go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(name, size);
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return collider;
        }

        private static Mesh BoxMesh(string name, Vector3 size)
        {
            Vector3 e = size * 0.5f;
            var vertices = new List<Vector3>();
            for (int i = 0; i < 8; i++)
            {
                vertices.Add(new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            }
            var triangles = new List<int>
            {
                0, 2, 1, 1, 2, 3, // -z
                4, 5, 6, 5, 7, 6, // +z
                0, 1, 4, 1, 5, 4, // -y
                2, 6, 3, 3, 6, 7, // +y
                0, 4, 2, 2, 4, 6, // -x
                1, 3, 5, 3, 7, 5, // +x
            };
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
