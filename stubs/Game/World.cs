// Stand-in for the game's world (global namespace, Peak, Zorro.Core): map, segments, biomes and their props.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The map of one run: its segments in game order, and which one the players are on.
/// </summary>
public partial class MapHandler : Zorro.Core.Singleton<MapHandler>
{
    /// <summary>
    /// One stretch of the mountain: its biome, the object holding its level, and its campfire.
    /// </summary>
    [Serializable]
    public partial class MapSegment
    {
        public Biome.BiomeType biome;
        public GameObject segmentParent;
        public GameObject segmentCampfire;
        public DayNightProfile dayNightProfile;
    }

    public MapSegment[] segments = Array.Empty<MapSegment>();

    /// <summary>
    /// Index into segments of the segment the players are on.
    /// </summary>
    public int currentSegment;

    public Segment GetCurrentSegment()
    {
        return (Segment)currentSegment;
    }

    public Biome.BiomeType GetCurrentBiome()
    {
        return segments[currentSegment].biome;
    }

    /// <summary>
    /// Makes the given segment the current one (what the game does when it jumps players there).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JumpToSegmentLogic(Segment segment)
    {
        int index = (int)segment;
        if (index < 0 || index >= segments.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(segment));
        }
        currentSegment = index;
        if (segments[index].segmentParent != null)
        {
            segments[index].segmentParent.SetActive(true);
        }
    }
}

/// <summary>
/// Segments in game order; the value indexes MapHandler.segments.
/// </summary>
public enum Segment
{
    Beach,
    Tropics,
    Alpine,
    Caldera,
    TheKiln,
    Peak,
}

/// <summary>
/// Marks the root object of one biome's level.
/// </summary>
public partial class Biome : MonoBehaviour
{
    public enum BiomeType
    {
        Shore,
        Tropics,
        Alpine,
        Volcano,
        Peak,
        Mesa,
        Roots,
        Kiln,
        Colony,
        Void,
        Citadel,
        Gloom,
        GloomRegion,
        Tower,
    }

    public BiomeType biomeType;
}

public interface IInteractible
{
}

/// <summary>
/// A campfire: players near a lit one are cheered up within moraleBoostRadius.
/// </summary>
public partial class Campfire : MonoBehaviour, IInteractible
{
    public enum FireState
    {
        Off,
        Lit,
        Spent,
        Extinguished,
    }

    public FireState state;
    public float moraleBoostRadius = 10f;

    public bool Lit => state == FireState.Lit;
}

public partial class SpawnPoint : MonoBehaviour
{
}

public partial class RespawnChest : MonoBehaviour, IInteractible
{
}

public partial class Luggage : MonoBehaviour, IInteractible
{
}

public partial class KillPlane : MonoBehaviour
{
}

/// <summary>
/// The Void's invisible boundary walls.
/// </summary>
public partial class VoidInvisWall : MonoBehaviour
{
}

public partial class Mob : MonoBehaviour
{
}

public partial class Antlion : MonoBehaviour
{
}

public partial class JungleVine : MonoBehaviour, IInteractible
{
}

public partial class BreakableBridge : MonoBehaviour, IInteractible
{
}

public partial class ShakyIcicleIce2 : MonoBehaviour
{
}

/// <summary>
/// A still lava or magma surface; isKiln marks the Kiln's.
/// </summary>
public partial class Lava : MonoBehaviour
{
    public bool isKiln;
}

/// <summary>
/// An item part that leaves a shelf mushroom (instantiateOnBreak) when it breaks.
/// </summary>
public partial class ShelfShroom : MonoBehaviour
{
    public GameObject instantiateOnBreak;
}

/// <summary>
/// A body of water: the plane renderer, its depth, and the box it fills.
/// </summary>
public partial class WaterZone : MonoBehaviour
{
    public MeshRenderer waterPlane;
    public float waterDepth;
    public Bounds zoneBounds;
}

/// <summary>
/// The climb's progress points; the last one is the summit.
/// </summary>
public partial class MountainProgressHandler : Zorro.Core.Singleton<MountainProgressHandler>
{
    public Transform[] progressPoints = Array.Empty<Transform>();

    /// <summary>
    /// How far from the summit point, sideways and downwards, still counts as the peak (the whole
    /// top ground of the stand-in map).
    /// </summary>
    public float peakRadius = 60f;
    public float peakDepth = 20f;

    public bool IsAtPeak(Vector3 position)
    {
        if (progressPoints == null || progressPoints.Length == 0 || progressPoints[progressPoints.Length - 1] == null)
        {
            return false;
        }
        Vector3 summit = progressPoints[progressPoints.Length - 1].position;
        var flat = new Vector2(position.x - summit.x, position.z - summit.z);
        return flat.magnitude <= peakRadius && position.y >= summit.y - peakDepth;
    }
}

/// <summary>
/// Every item prefab of the game, by item id.
/// </summary>
public partial class ItemDatabase : Zorro.Core.SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
}

namespace Zorro.Core
{
    /// <summary>
    /// A scene object of which one exists: Awake makes it the Instance.
    /// </summary>
    public partial class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = this as T;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }
        }

        internal static void ClearInstance()
        {
            Instance = null;
        }
    }

    /// <summary>
    /// An asset of which one exists; the first use creates it when none was set.
    /// </summary>
    public partial class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = CreateInstance<T>();
                }
                return _instance;
            }
            internal set => _instance = value;
        }
    }
}

namespace Peak
{
    /// <summary>
    /// The Void (Nadir) biome: active when the run goes there; spawn positions for its players.
    /// </summary>
    public partial class VoidBiome : MonoBehaviour
    {
        public static bool VoidBiomeActive;
        public static VoidBiome instance;

        public Transform[] spawnPoints = Array.Empty<Transform>();

        /// <summary>
        /// The gate at the Void's goal.
        /// </summary>
        public Transform goalGate;

        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// The spawn point for that player slot, wrapping around the points; the biome's own
        /// position when it has none.
        /// </summary>
        public Vector3 GetSpawnPosition(int index)
        {
            if (spawnPoints == null || spawnPoints.Length == 0)
            {
                return transform.position;
            }
            int i = ((index % spawnPoints.Length) + spawnPoints.Length) % spawnPoints.Length;
            return spawnPoints[i].position;
        }
    }

    public partial class ScoutStatue : MonoBehaviour
    {
    }

    /// <summary>
    /// Spawns the amulet statues; they are its children.
    /// </summary>
    public partial class PropSpawner_AmuletStatues : MonoBehaviour
    {
    }
}
