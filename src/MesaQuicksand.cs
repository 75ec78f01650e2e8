/*
 * Turns the ground colliders of the Mesa biome into quicksand and tracks how far each character
 * has sunk into it. For the local player, Tick calls UpdateLocalMeter each frame: a float meter
 * rises while the player stands on sand and falls through climbing, jumping, hooks, hand pulls or
 * a tornado. The meter's whole-number stage is broadcast, and SetStage turns each received stage
 * into a Sinker entry for that character. FixedTick then sinks each Sinker's body by turning off
 * its collisions with nearby sand and lowering a kinematic box floor under it to a depth derived
 * from the stage. The internal Allow and On methods gate game actions such as jumps, wall grabs,
 * hook pulls and hand pulls against the local meter. At the maximum stage the player is petrified
 * once fully buried, and is released when the petrification wears off.
 */
using Photon.Pun;
using Peak;
using System;
using System.Collections.Generic;
using System.Linq;
using Zorro.Core;
using DontTouchTheGround.Network;
using UnityEngine;
using UnityEngine.Rendering;

namespace DontTouchTheGround.HotGround
{
internal static class MesaQuicksand
{
    /// <summary>
    /// Upper bound of both the meter and the stage. Reaching it means the player is swallowed and
    /// buried.
    /// </summary>
    public const int MaxStage = 20;
    /// <summary>
    /// Above this stage the meter rises at the fast rate, and crossing it on a received stage plays
    /// the deep sound.
    /// </summary>
    private const int FastStage = 10;
    private const int SwirlStage = 10;
    /// <summary>
    /// From this stage up to, but not including, MaxStage, wall grabs are refused and any climb is
    /// stopped.
    /// </summary>
    private const int NoGrabStage = 10;
    private const float GroundProbeDistance = 2.5f;
    /// <summary>
    /// Seconds after the last sand contact before an airborne player can have the meter cleared.
    /// </summary>
    private const float AirGrace = 1f;
    /// <summary>
    /// Below MaxStage, the target depth stops this far short of the measured head height.
    /// </summary>
    private const float EyeMargin = 0.1f;
    /// <summary>
    /// Extra depth past the head height once swallowed, so the whole body ends up under the
    /// surface.
    /// </summary>
    private const float OverHead = 1.4f;
    /// <summary>
    /// Depth speeds in metres per second: sinking, then rising back toward a shallower target.
    /// </summary>
    private const float SinkSpeed = 0.5f;
    private const float RiseSpeed = 2.5f;
    private const float FloorSize = 3f;
    private const float FloorThickness = 0.5f;
    /// <summary>
    /// Only sand colliders whose bounds lie within this distance of the body get their collisions
    /// turned off, and this set is refreshed every IgnoreRefreshInterval seconds.
    /// </summary>
    private const float IgnoreRadius = 25f;
    private const float IgnoreRefreshInterval = 0.5f;
    /// <summary>
    /// Longest wait, in seconds, for the feet to reach the surface before collisions are restored
    /// anyway.
    /// </summary>
    private const float ReleaseTimeout = 3f;
    private const float ResendInterval = 3f;
    /// <summary>
    /// Hand-pull calls closer together than this count as one session, and sinking on sand pauses
    /// until this much time has passed since the last one.
    /// </summary>
    private const float HelpSessionGap = 0.5f;
    private const float JumpWait = 0.3f;
    private const float SwirlRadius = 1.8f;
    private const float SwirlLift = 0.06f;
    private const float SwirlTurnSpeed = 90f;
    private const int SwirlRings = 8;
    private const int SwirlSegments = 40;
    /// <summary>
    /// Ground colliders carrying this tag are never treated as sand.
    /// </summary>
    private const string RockTag = "Stone1";
    /// <summary>
    /// How far the lowest foot must be above the sand surface to clear the meter: the first value
    /// applies when grounded, the second when airborne.
    /// </summary>
    private const float GroundedAboveMargin = 0.15f;
    private const float AirAboveMargin = 0.3f;

    /// <summary>
    /// The list keeps scan order for iteration, and the set gives fast membership checks. Both
    /// always hold the same colliders.
    /// </summary>
    private static readonly List<Collider> _sand = new();
    private static readonly HashSet<Collider> _sandSet = new();
    /// <summary>
    /// Layer of the last sand collider added. Each sinker's floor is created on this layer.
    /// </summary>
    private static int _sandLayer;
    private static readonly Dictionary<Character, Sinker> _sinkers = new();
    private static SegmentGround _mesa;
    /// <summary>
    /// Compared with the current map instance on every Tick; a different instance resets
    /// everything.
    /// </summary>
    private static MapHandler _map;
    private static bool _sandBuilt;
    /// <summary>
    /// Local player's fractional progress, from 0 to MaxStage. Only its floor is broadcast as the
    /// stage.
    /// </summary>
    private static float _meter;
    /// <summary>
    /// Time the current continuous sand contact began, or -1 when there is no contact.
    /// </summary>
    private static float _contactSince = -1f;
    private static float _lastContact = -100f;
    private static float _lastHelpApplied = -100f;
    /// <summary>
    /// Last stage broadcast for the local player. The buried state is read from this value, not
    /// from _meter.
    /// </summary>
    private static int _sentStage;
    private static float _nextResend;
    private static float _blockedJumpUntil;
    private static bool _jumpUnlocked;

    /// <summary>
    /// Time of the last hand-pull call. Besides grouping calls into sessions, it pauses sinking for
    /// HelpSessionGap.
    /// </summary>
    private static float _lastHelp = -100f;

    private static float _buriedAt;
    private static float _swallowedAt;
    /// <summary>
    /// Set when the meter reaches MaxStage, and cleared once the petrify status has been applied.
    /// </summary>
    private static bool _petrifyPending;
    private const float BuryTimeout = 6f;
    private const float BurySpeed = 1.5f;
    private const float BuriedGrace = 3f;

    /// <summary>
    /// Hook whose pull force is refused because its help did not free the local player.
    /// </summary>
    private static RescueHook _blockedHelpHook;

    /// <summary>
    /// Set outside this class. While false, AllowHandPull never changes the meter.
    /// </summary>
    internal static bool InReach;

    /// <summary>
    /// Per-character sinking state, created for any character whose received stage is above zero.
    /// </summary>
    private sealed class Sinker
    {
        public Character Character;
        public int Stage;
        /// <summary>
        /// Metres that the floor's top sits below Surface.
        /// </summary>
        public float Depth;
        /// <summary>
        /// World height of the highest sand hit below the hip.
        /// </summary>
        public float Surface;
        public bool HasSurface;
        /// <summary>
        /// Largest head height seen above the floor while standing upright. TargetDepth scales from
        /// it.
        /// </summary>
        public float StandHead;
        /// <summary>
        /// True while body collisions with sand are off and a floor exists.
        /// </summary>
        public bool Ignoring;
        public float NextIgnoreRefresh;
        public Item IgnoredItemOwner;
        public GameObject Floor;
        public Rigidbody FloorRig;
        public GameObject Swirl;
        public Vector3 SurfaceNormal = Vector3.up;
        /// <summary>
        /// Time the release wait began, or -1 while the character is still sinking.
        /// </summary>
        public float ReleaseSince = -1f;
        /// <summary>
        /// Sand colliders whose collisions with this body (and held item) are currently off.
        /// </summary>
        public readonly HashSet<Collider> IgnoredSand = new();
        public readonly List<Collider> IgnoredItem = new();
    }

    /// <summary>
    /// Resolved sounds by name, ignoring case. Names that were not found are cached as null, so the
    /// resource search is not repeated.
    /// </summary>
    private static readonly Dictionary<string, Sound> _sounds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used only to pick candidate sound names for the log.
    /// </summary>
    private static readonly string[] SoundKeywords =
        { "sand", "antlion", "rumble", "quake", "dig", "sink", "earth", "collapse", "crumble", "burrow", "swallow", "dirt" };

    /// <summary>
    /// A resolved sound is either a game SFX_Instance or a raw clip. The clip comes with an
    /// optional AudioSource to copy settings from and a volume.
    /// </summary>
    private sealed class Sound
    {
        public SFX_Instance Sfx;
        public AudioClip Clip;
        public AudioSource Template;
        public float Volume = 0.5f;
    }

    /// <summary>
    /// For example, a meter of 10.7 gives stage 10.
    /// </summary>
    public static int LocalStage => Mathf.Clamp(Mathf.FloorToInt(_meter), 0, MaxStage);
    private static bool LocalBuried => _sentStage >= MaxStage;

    /// <summary>
    /// Per-frame step. It resets on a map change, collects the sand once, updates the local meter,
    /// and then refreshes collision ignores and swirls for every sinker.
    /// </summary>
    public static void Tick()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map != _map)
        {
            ResetAll();
            _map = map;
        }
        // With no map or the mod off, any leftover state is cleared once, so collisions are
        // restored and floors are removed.
        if (_map == null || !ModState.Active)
        {
            if (_sinkers.Count > 0 || _meter > 0f)
            {
                ResetAll();
            }
            return;
        }
        if (_mesa == null)
        {
            _mesa = SegmentGround.ForBiome(_map, Biome.BiomeType.Mesa);
        }
        if (_mesa.IsEmpty)
        {
            return;
        }

        EnsureSand();
        UpdateLocalMeter();

        List<Character> dead = null;
        // Destroyed characters are collected and removed after the loop, because changing the
        // dictionary during enumeration would throw.
        foreach (Sinker sinker in _sinkers.Values)
        {
            if (sinker.Character == null)
            {
                (dead ??= new List<Character>()).Add(sinker.Character);
                continue;
            }
            // Periodic refresh adds sand that comes within IgnoreRadius as the body moves.
            if (sinker.Ignoring && Time.time >= sinker.NextIgnoreRefresh)
            {
                sinker.NextIgnoreRefresh = Time.time + IgnoreRefreshInterval;
                RefreshIgnores(sinker);
            }
            UpdateSwirl(sinker);
        }
        if (dead != null)
        {
            foreach (Character character in dead)
            {
                RemoveSinker(character);
            }
        }
    }

    /// <summary>
    /// Physics-step work: moves each sinker's body and floor, drops sinkers that have fully
    /// released, and slows the local player.
    /// </summary>
    public static void FixedTick()
    {
        if (!ModState.Active || _sinkers.Count == 0)
        {
            return;
        }
        List<Character> dead = null;
        foreach (Sinker sinker in _sinkers.Values)
        {
            if (sinker.Character == null)
            {
                continue;
            }
            UpdateBody(sinker);
            // A sinker is removed only after its stage reaches zero and UpdateBody has ended the
            // ignoring, so the body is back on the surface first.
            if (sinker.Stage <= 0 && !sinker.Ignoring)
            {
                (dead ??= new List<Character>()).Add(sinker.Character);
            }
        }
        if (dead != null)
        {
            foreach (Character character in dead)
            {
                RemoveSinker(character);
            }
        }
        Character local = Character.localCharacter;
        if (local != null && _sinkers.TryGetValue(local, out Sinker own) && own.Stage > 0)
        {
            // Movement scale is 1 - 0.1 × stage. For example, stage 4 gives 0.6, and stage 10 or
            // more gives 0.
            float scale = Mathf.Max(0f, 1f - 0.1f * own.Stage);
            local.refs.movement.SetWaterMovementModifier(scale, 1f, false);
        }
    }

    /// <summary>
    /// Removes every sinker through RemoveSinker, so collisions are restored and floors and swirls
    /// are destroyed. It then clears all per-map and local state. The keys are copied because
    /// RemoveSinker changes the dictionary.
    /// </summary>
    private static void ResetAll()
    {
        foreach (Character character in new List<Character>(_sinkers.Keys))
        {
            RemoveSinker(character);
        }
        _sinkers.Clear();
        _sand.Clear();
        _sandSet.Clear();
        _sandBuilt = false;
        _mesa = null;
        _meter = 0f;
        _sentStage = 0;
        _contactSince = -1f;
        _blockedHelpHook = null;
        _petrifyPending = false;
    }

    /// <summary>
    /// Scans the Mesa biome roots once per map. The flag is set first, so a scan that finds nothing
    /// is not repeated.
    /// </summary>
    private static void EnsureSand()
    {
        if (_sandBuilt || _map == null || _mesa == null)
        {
            return;
        }
        _sandBuilt = true;
        List<string> statues = new();
        foreach (Transform root in HazardGround.GetBiomeRoots(_map, Biome.BiomeType.Mesa))
        {
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                // Keeps terrain ground that lies inside the Mesa segment and lacks the rock tag.
                // Colliders under a statue-like ancestor are only listed in the log.
                if (!HazardGround.IsTerrainGround(collider) || collider.CompareTag(RockTag) || !_mesa.Contains(collider.transform))
                {
                    continue;
                }
                string statue = StatueName(collider.transform, root);
                if (statue != null)
                {
                    statues.Add(statue);
                }
                else if (_sandSet.Add(collider))
                {
                    _sand.Add(collider);
                    _sandLayer = collider.gameObject.layer;
                }
            }
        }
        Plugin.Log.LogInfo("[MesaQuicksand] 流砂の地面: コライダー" + _sand.Count + "個 (" + _mesa.Describe() + "): "
            + string.Join(", ", _sand.Select(c => HazardPath(c.transform)))
            + (statues.Count > 0 ? " / 対象外の石像: " + string.Join(", ", statues) : string.Empty));
    }

    /// <summary>
    /// Builds the hierarchy path from the scene root down to t, for example "Root/Child/Collider".
    /// </summary>
    private static string HazardPath(Transform t)
    {
        List<string> names = new();
        for (Transform c = t; c != null; c = c.parent)
        {
            names.Add(c.name);
        }
        names.Reverse();
        return string.Join("/", names);
    }

    /// <summary>
    /// 石碑・チェストを含め、石像という名前が付いているものを除外する。
    /// </summary>
    private static string StatueName(Transform t, Transform root)
    {
        // The walk stops before root. When root is null, it goes to the top of the hierarchy.
        for (Transform c = t; c != null && c != root; c = c.parent)
        {
            if (c.GetComponent<ScoutStatue>() != null
                || c.GetComponent<RespawnChest>() != null
                || c.GetComponent<PropSpawner_AmuletStatues>() != null
                || c.name.IndexOf("Statue", StringComparison.OrdinalIgnoreCase) >= 0
                || c.name.IndexOf("Respawn", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return c.name;
            }
        }
        return null;
    }

    /// <summary>
    /// True when the ground probe below the character hits a sand collider or a sinker's floor.
    /// </summary>
    private static bool OnSand(Character character)
    {
        if (!HazardGround.TryGetGroundUnder(character, GroundProbeDistance, out RaycastHit hit))
        {
            return false;
        }
        return IsSandCollider(hit.collider);
    }

    private static bool IsSandCollider(Collider collider)
    {
        // The statue check runs again with a null root, so statue ancestors above the biome root
        // also exclude a collider. Any sinker's floor counts as sand, so a player standing on a
        // sunk floor keeps sinking.
        return (_sandSet.Contains(collider) && StatueName(collider.transform, null) == null) || IsFloor(collider);
    }

    /// <summary>
    /// Fills the overlay's ground text, only when the overlay is on and the ground below is in the
    /// Mesa segment or is a floor.
    /// </summary>
    private static void UpdateDebugGround(Character character)
    {
        _debugGround = null;
        if (!Plugin.ShowQuicksandMeter.Value || _mesa == null
            || !HazardGround.TryGetGroundUnder(character, GroundProbeDistance, out RaycastHit hit)
            || (!_mesa.Contains(hit.collider.transform) && !IsFloor(hit.collider)))
        {
            return;
        }
        _debugGround = HazardPath(hit.collider.transform) + " (" + (IsSandCollider(hit.collider) ? "sand" : "not sand") + ")";
    }

    private static bool IsFloor(Collider collider)
    {
        foreach (Sinker sinker in _sinkers.Values)
        {
            if (sinker.Floor != null && collider.gameObject == sinker.Floor)
            {
                return true;
            }
        }
        return false;
    }

    private static bool TrySandSurface(Vector3 at, float from, out float surface)
    {
        return TrySandSurface(at, from, out surface, out _);
    }

    /// <summary>
    /// Casts straight down for 12 m from height `from` above the x and z of `at`, and keeps the
    /// highest sand hit among all terrain hits. Non-sand terrain above the sand does not block the
    /// result. Returns false when no sand is hit, leaving surface at negative infinity.
    /// </summary>
    private static bool TrySandSurface(Vector3 at, float from, out float surface, out Vector3 normal)
    {
        surface = float.NegativeInfinity;
        normal = Vector3.up;
        Vector3 origin = new Vector3(at.x, from, at.z);
        foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, 12f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
        {
            if (_sandSet.Contains(hit.collider) && hit.point.y > surface)
            {
                surface = hit.point.y;
                normal = hit.normal;
            }
        }
        return !float.IsNegativeInfinity(surface);
    }

    private static bool FeetAboveSand(Character character, float margin)
    {
        // The cast starts 2 m above the higher of hip and lowest foot, so it begins above the sand
        // even when the body is sunk. With no sand under the hip, the feet count as above sand.
        float feet = Mathf.Min(character.GetBodypartRig(BodypartType.Foot_L).position.y,
            character.GetBodypartRig(BodypartType.Foot_R).position.y);
        Vector3 hip = character.GetBodypartRig(BodypartType.Hip).position;
        return !TrySandSurface(hip, Mathf.Max(hip.y, feet) + 2f, out float surface) || feet > surface + margin;
    }

    internal static bool AllowWallGrab(Character character)
        => !ModState.Active || !character.IsLocal || LocalStage < NoGrabStage || LocalBuried;

    internal static bool ClimbStuck(Character character)
    {
        // True whenever the local meter is above zero and the player is not buried.
        return ModState.Active && character.IsLocal && _meter > 0f && !LocalBuried;
    }

    /// <summary>
    /// Moves the local meter by what the player is doing, broadcasts the resulting stage, and
    /// handles the swallowed and buried phase.
    /// </summary>
    private static void UpdateLocalMeter()
    {
        Character character = Character.localCharacter;
        if (character == null)
        {
            return;
        }

        // Death clears the meter and forces a broadcast, so peers drop the sinker.
        if (character.data.dead)
        {
            if (_meter > 0f || _sentStage > 0)
            {
                _meter = 0f;
                SyncStage(character, true);
            }
            return;
        }

        if (LocalBuried)
        {
            // Waits until the body has reached the bury depth (within 0.05 m) or BuryTimeout
            // seconds have passed since swallowing, and then adds petrify once.
            if (_petrifyPending)
            {
                if ((_sinkers.TryGetValue(character, out Sinker mine)
                    && mine.Ignoring && mine.Depth >= TargetDepth(mine) - 0.05f)
                    || Time.time - _swallowedAt > BuryTimeout)
                {
                    _petrifyPending = false;
                    _buriedAt = Time.time;
                    Plugin.Log.LogInfo("[MesaQuicksand] 砂に埋まりきったので石化100を付けます。");
                    character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Petrify, 1f, false, true, true, false, false);
                }
                Resend(character);
                return;
            }

            // After BuriedGrace seconds, petrification dropping below 100 releases the player: the
            // meter is zeroed and the broadcast is forced.
            if (character.data.petrifyAmount < 100 && Time.time - _buriedAt > BuriedGrace)
            {
                Plugin.Log.LogInfo("[MesaQuicksand] 石化が解けたので流砂から解放します。");
                _meter = 0f;
                SyncStage(character, true);
                return;
            }
            Resend(character);
            return;
        }

        UpdateDebugGround(character);
        float rate = Plugin.MesaQuicksandStagesPerSecond.Value;
        bool grounded = character.data.isGrounded;

        // The meter is held unchanged while the player is not fully conscious.
        if (character.data.fullyConscious)
        {
            if (character.data.isClimbing)
            {
                _contactSince = -1f;
                // Deep enough that wall holds fail, so the climb is ended.
                if (LocalStage >= NoGrabStage)
                {
                    character.refs.climbing.StopClimbing();
                }
                else if (_meter > 0f && character.input.movementInput.y > 0.1f)
                {
                    // Pushing upward while climbing lowers the meter at the climb rate. Otherwise
                    // the meter keeps rising even on the wall.
                    _meter = Mathf.Max(0f, _meter - Plugin.MesaQuicksandClimbStagesPerSecond.Value * Time.deltaTime);
                    if (_meter <= 0f)
                    {
                        Plugin.Log.LogInfo("[MesaQuicksand] 壁を登って流砂から抜け出しました。");
                    }
                }
                else if (_meter > 0f)
                {
                    // For example, with a rate of 0.5 and a fast multiplier of 2, a meter of 12
                    // rises by 1 stage per second.
                    float riseRate = _meter > FastStage ? rate * Plugin.MesaQuicksandFastMultiplier.Value : rate;
                    _meter = Mathf.Min(MaxStage, _meter + riseRate * Time.deltaTime);
                }
            }
            else if (character.data.isClimbingAnything)
            {
                // Any other climbing state clears the meter at once.
                _contactSince = -1f;
                _meter = 0f;
            }
            else if (grounded && OnSand(character))
            {
                _lastContact = Time.time;
                if (_contactSince < 0f)
                {
                    _contactSince = Time.time;
                }
                // Sinking starts only after the configured delay of continuous contact, and it
                // pauses while hand-pull calls keep arriving.
                if (Time.time - _contactSince >= Plugin.MesaQuicksandStartSeconds.Value
                    && Time.time - _lastHelp > HelpSessionGap)
                {
                    float riseRate = _meter > FastStage ? rate * Plugin.MesaQuicksandFastMultiplier.Value : rate;
                    _meter = Mathf.Min(MaxStage, _meter + riseRate * Time.deltaTime);
                }
            }
            else if (grounded && FeetAboveSand(character, GroundedAboveMargin))
            {
                _contactSince = -1f;
                _meter = 0f;
            }
            else if (!grounded && Time.time - _lastContact > AirGrace && FeetAboveSand(character, AirAboveMargin))
            {
                _contactSince = -1f;
                _meter = 0f;
            }
        }

        // The jump unlock is a latch: it is set once the meter first reaches the configured stage,
        // and cleared only when the meter returns to zero.
        if (_meter >= Plugin.MesaQuicksandJumpUnlockStage.Value && !_jumpUnlocked)
        {
            _jumpUnlocked = true;
            if (Plugin.MesaQuicksandJumpUnlockEnabled.Value)
            {
                Plugin.Log.LogInfo("[MesaQuicksand] 流砂が深くなったので、ジャンプで抜け出せるようになりました。");
            }
        }
        else if (_meter <= 0f)
        {
            _jumpUnlocked = false;
        }

        SyncStage(character, false);

        // After this frame _sentStage is MaxStage, so the next call takes the buried branch above.
        if (_meter >= MaxStage)
        {
            Plugin.Log.LogInfo("[MesaQuicksand] 流砂に飲み込まれました: 埋まりきったら石化100を付けます。");
            _petrifyPending = true;
            _swallowedAt = Time.time;
        }
    }

    /// <summary>
    /// Broadcasts only when the stage has changed or force is set. Otherwise it falls through to
    /// the periodic resend. Force lets a zero stage go out even when zero was already sent.
    /// </summary>
    private static void SyncStage(Character character, bool force)
    {
        int stage = LocalStage;
        if (stage == _sentStage && !force)
        {
            Resend(character);
            return;
        }
        // Logs only stage 1 and multiples of 5, to keep the log short.
        if (stage != _sentStage && (stage % 5 == 0 || stage == 1))
        {
            Plugin.Log.LogInfo("[MesaQuicksand] 流砂のメーター: " + _sentStage + " → " + stage);
        }
        _sentStage = stage;
        _nextResend = Time.time + ResendInterval;
        DontTouchTheGroundNetwork.BroadcastQuicksandStage(character.refs.view.ViewID, stage);
    }

    private static void Resend(Character character)
    {
        // Repeats the last nonzero stage every ResendInterval seconds. A stage of zero is sent
        // only once.
        if (_sentStage > 0 && Time.time >= _nextResend)
        {
            _nextResend = Time.time + ResendInterval;
            DontTouchTheGroundNetwork.BroadcastQuicksandStage(character.refs.view.ViewID, _sentStage);
        }
    }

    /// <summary>
    /// Applies a broadcast stage to the character behind the view ID. A Sinker is created only for
    /// a positive stage, and values are clamped to 0..MaxStage.
    /// </summary>
    public static void SetStage(int viewID, int stage)
    {
        if (!ModState.Active)
        {
            return;
        }
        PhotonView view = PhotonView.Find(viewID);
        Character character = view != null ? view.GetComponent<Character>() : null;
        if (character == null)
        {
            return;
        }
        if (!_sinkers.TryGetValue(character, out Sinker sinker))
        {
            if (stage <= 0)
            {
                return;
            }
            sinker = new Sinker { Character = character };
            _sinkers[character] = sinker;
        }
        int previous = sinker.Stage;
        sinker.Stage = Mathf.Clamp(stage, 0, MaxStage);
        // The deep sound plays on crossing FastStage into stages 11 to 19. A jump straight to
        // MaxStage plays nothing.
        if (previous <= FastStage && sinker.Stage > FastStage && sinker.Stage < MaxStage)
        {
            PlayDeepSound(character);
        }

        if (sinker.Stage >= MaxStage && previous < MaxStage)
        {
            Plugin.Log.LogInfo("[MesaQuicksand] " + character.characterName + "が流砂に飲み込まれました。");
        }
    }

    /// <summary>
    /// Restores collisions and destroys the floor and swirl before the entry is removed.
    /// </summary>
    private static void RemoveSinker(Character character)
    {
        if (!_sinkers.TryGetValue(character, out Sinker sinker))
        {
            return;
        }
        EndIgnoring(sinker);
        if (sinker.Swirl != null)
        {
            UnityEngine.Object.Destroy(sinker.Swirl);
        }
        _sinkers.Remove(character);
    }

    private static float TargetDepth(Sinker sinker)
    {
        if (sinker.Stage >= MaxStage)
        {
            return Mathf.Max(0.5f, sinker.StandHead) + OverHead;
        }
        float eyes = Mathf.Max(0.5f, sinker.StandHead - EyeMargin);
        return eyes * sinker.Stage / MaxStage;
    }

    private static void MeasureStandHead(Sinker sinker)
    {
        Character character = sinker.Character;
        if (!character.data.isGrounded || !character.data.fullyConscious || character.data.isCrouching)
        {
            return;
        }
        float head = character.GetBodypartRig(BodypartType.Head).position.y - (sinker.Surface - sinker.Depth);
        if (head > sinker.StandHead && head < 3f)
        {
            sinker.StandHead = head;
        }
    }

    /// <summary>
    /// On the first step with a positive stage and sand under the hip, it records the surface and
    /// head height and starts ignoring. After that it eases Depth toward the target each physics
    /// step, moves the floor under the hip, and once the stage is zero and the body is back up,
    /// ends the ignoring.
    /// </summary>
    private static void UpdateBody(Sinker sinker)
    {
        Character character = sinker.Character;
        Rigidbody hip = character.GetBodypartRig(BodypartType.Hip);
        if (!sinker.Ignoring)
        {
            if (sinker.Stage <= 0)
            {
                return;
            }
            if (!TrySandSurface(hip.position, hip.position.y + 2f, out sinker.Surface))
            {
                return;
            }
            sinker.HasSurface = true;
            sinker.Depth = 0f;
            sinker.StandHead = Mathf.Max(character.data.targetHeadHeight,
                character.GetBodypartRig(BodypartType.Head).position.y - sinker.Surface);
            BeginIgnoring(sinker);
        }
        // The probe starts above both the hip and the last surface, so a deeply sunk hip still
        // finds the sand top. A missed probe keeps the previous surface.
        float from = Mathf.Max(hip.position.y, sinker.Surface) + 2f;
        if (TrySandSurface(hip.position, from, out float surface, out Vector3 normal))
        {
            sinker.Surface = surface;
            sinker.SurfaceNormal = normal;
        }
        MeasureStandHead(sinker);
        float target = TargetDepth(sinker);
        // For example, at a fixed step of 0.02 s, normal sinking moves 0.01 m per step, burying
        // moves 0.03 m and rising moves 0.05 m.
        float speed = target > sinker.Depth ? (sinker.Stage >= MaxStage ? BurySpeed : SinkSpeed) : RiseSpeed;
        sinker.Depth = Mathf.MoveTowards(sinker.Depth, target, speed * Time.fixedDeltaTime);
        if (sinker.FloorRig != null)
        {
            // The floor's centre is half its thickness below Surface - Depth, so its top is
            // exactly Depth below the surface.
            Vector3 floorPosition = new Vector3(hip.position.x, sinker.Surface - sinker.Depth - FloorThickness / 2f, hip.position.z);
            sinker.FloorRig.MovePosition(floorPosition);
        }
        if (sinker.Stage > 0 || sinker.Depth > 0.01f)
        {
            sinker.ReleaseSince = -1f;
            return;
        }
        if (sinker.ReleaseSince < 0f)
        {
            sinker.ReleaseSince = Time.time;
        }
        float feet = Mathf.Min(character.GetBodypartRig(BodypartType.Foot_L).position.y,
            character.GetBodypartRig(BodypartType.Foot_R).position.y);
        // Collisions come back once the lowest foot is within 0.05 m of the surface, or after
        // ReleaseTimeout seconds, so the body is not pushed up through the sand.
        if (feet >= sinker.Surface - 0.05f || Time.time - sinker.ReleaseSince > ReleaseTimeout)
        {
            EndIgnoring(sinker);
        }
    }

    /// <summary>
    /// Creates a kinematic box floor at the sand surface under the hip, so the body does not drop
    /// when the sand stops colliding. After that, only UpdateBody moves the floor, through
    /// MovePosition.
    /// </summary>
    private static void BeginIgnoring(Sinker sinker)
    {
        sinker.Ignoring = true;
        sinker.ReleaseSince = -1f;
        GameObject floor = new("DontTouchTheGround_QuicksandFloor") { layer = _sandLayer };
        BoxCollider box = floor.AddComponent<BoxCollider>();
        box.size = new Vector3(FloorSize, FloorThickness, FloorSize);
        Rigidbody rig = floor.AddComponent<Rigidbody>();
        rig.isKinematic = true;
        rig.useGravity = false;
        Vector3 hip = sinker.Character.GetBodypartRig(BodypartType.Hip).position;
        floor.transform.position = new Vector3(hip.x, sinker.Surface - FloorThickness / 2f, hip.z);
        sinker.Floor = floor;
        sinker.FloorRig = rig;
        sinker.NextIgnoreRefresh = Time.time + IgnoreRefreshInterval;
        RefreshIgnores(sinker);
    }

    /// <summary>
    /// Turns off collisions between the ragdoll colliders (and the held item's colliders) and each
    /// new sand collider whose bounds are within IgnoreRadius of the body centre. Colliders already
    /// in IgnoredSand are skipped, so the set only grows until EndIgnoring.
    /// </summary>
    private static void RefreshIgnores(Sinker sinker)
    {
        Character character = sinker.Character;
        List<Collider> body = character.refs.ragdoll.colliderList;
        Vector3 center = character.Center;
        float radiusSqr = IgnoreRadius * IgnoreRadius;
        foreach (Collider sand in _sand)
        {
            if (sand == null || sinker.IgnoredSand.Contains(sand) || sand.bounds.SqrDistance(center) > radiusSqr)
            {
                continue;
            }
            sinker.IgnoredSand.Add(sand);
            foreach (Collider part in body)
            {
                if (part != null)
                {
                    Physics.IgnoreCollision(part, sand, true);
                }
            }
            foreach (Collider itemCollider in sinker.IgnoredItem)
            {
                if (itemCollider != null)
                {
                    Physics.IgnoreCollision(itemCollider, sand, true);
                }
            }
        }
        Item item = character.data.currentItem;
        // When the held item changes, the old item's collisions with sand come back and the new
        // item's colliders are ignored against all ignored sand.
        if (item != sinker.IgnoredItemOwner)
        {
            SetItemIgnored(sinker, false);
            sinker.IgnoredItemOwner = item;
            if (item != null)
            {
                sinker.IgnoredItem.AddRange(item.GetComponentsInChildren<Collider>(true));
                SetItemIgnored(sinker, true);
            }
        }
    }

    /// <summary>
    /// Sets the ignore flag between every tracked item collider and every ignored sand collider.
    /// Clearing it also forgets the item, so the next refresh picks up whatever is then held.
    /// </summary>
    private static void SetItemIgnored(Sinker sinker, bool ignore)
    {
        foreach (Collider itemCollider in sinker.IgnoredItem)
        {
            if (itemCollider == null)
            {
                continue;
            }
            foreach (Collider sand in sinker.IgnoredSand)
            {
                if (sand != null)
                {
                    Physics.IgnoreCollision(itemCollider, sand, ignore);
                }
            }
        }
        if (!ignore)
        {
            sinker.IgnoredItem.Clear();
            sinker.IgnoredItemOwner = null;
        }
    }

    /// <summary>
    /// Undoes BeginIgnoring and RefreshIgnores. It can run more than once, because every step
    /// checks for null and clears what it undid.
    /// </summary>
    private static void EndIgnoring(Sinker sinker)
    {
        if (sinker.Character != null)
        {
            foreach (Collider sand in sinker.IgnoredSand)
            {
                if (sand == null)
                {
                    continue;
                }
                foreach (Collider part in sinker.Character.refs.ragdoll.colliderList)
                {
                    if (part != null)
                    {
                        Physics.IgnoreCollision(part, sand, false);
                    }
                }
            }
        }
        SetItemIgnored(sinker, false);
        sinker.IgnoredSand.Clear();
        if (sinker.Floor != null)
        {
            UnityEngine.Object.Destroy(sinker.Floor);
        }
        sinker.Floor = null;
        sinker.FloorRig = null;
        sinker.Ignoring = false;
    }

    internal static bool IsSinking(Character character)
    {
        return _sinkers.TryGetValue(character, out Sinker sinker) && sinker.Ignoring;
    }

    internal static bool IsIgnoredSand(Collider collider)
    {
        return _sandSet.Contains(collider);
    }

    internal static bool IsUnderSand(Character character, Vector3 point)
    {
        // True when the point is more than EyeMargin below the sand surface over a character that
        // is sinking.
        return _sinkers.TryGetValue(character, out Sinker sinker) && sinker.Ignoring && sinker.HasSurface
            && point.y < sinker.Surface - EyeMargin;
    }

    /// <summary>
    /// Returns false to cancel a jump. Frames without a jump attempt always pass. With escape
    /// allowed, each jump attempt subtracts the jump relief. For example, a meter of 6 with relief
    /// 2 blocks two jumps, costing stamina each time, and the third jump frees the player and goes
    /// through.
    /// </summary>
    internal static bool AllowJump(Character character)
    {
        if (!ModState.Active || !character.IsLocal || _meter <= 0f)
        {
            return true;
        }
        if (LocalBuried)
        {
            return false;
        }
        CharacterData data = character.data;
        bool struggling = character.refs.afflictions.isStruggling && !character.OutOfStamina();
        // True only when this frame meets the character's jump conditions: a jump left or
        // struggling, jump input, recently grounded, and enough time since the last jump.
        bool wantsJump = (data.jumpsRemaining > 0 || data.extraJumps > 0 || struggling)
            && character.CheckJump()
            && (data.sinceGrounded <= 0.2f || data.extraJumps > 0 || struggling)
            && data.sinceJump >= 0.1f
            && (data.sinceJump >= 0.3f || data.extraJumps > 0)
            && !data.chargingJump;
        if (!wantsJump)
        {
            return true;
        }
        // Jumping out is possible only with the escape option on, or with the latch reached while
        // unlocking is enabled.
        if (!Plugin.MesaQuicksandJumpEscape.Value
            && (!_jumpUnlocked || !Plugin.MesaQuicksandJumpUnlockEnabled.Value))
        {
            return false;
        }
        if (Time.time < _blockedJumpUntil)
        {
            return false;
        }
        _meter -= Plugin.MesaQuicksandJumpRelief.Value;
        if (_meter <= 0f)
        {
            _meter = 0f;
            SyncStage(character, false);
            Plugin.Log.LogInfo("[MesaQuicksand] ジャンプで流砂から抜け出しました。");
            return true;
        }
        // Blocks further jump attempts for JumpWait seconds, so one held press does not use up the
        // meter.
        _blockedJumpUntil = Time.time + JumpWait;
        CharacterMovement movement = character.refs.movement;
        character.UseStamina(data.isSprinting ? movement.jumpStaminaUsageSprinting : movement.jumpStaminaUsage, false, false);
        SyncStage(character, false);
        return false;
    }

    #region 他人の手助け

    /// <summary>
    /// Called when the local player's own hook hits something while they are sinking. The hit
    /// subtracts the pull relief, and unless that frees them, the hook is let go on all clients so
    /// it does not pull them out.
    /// </summary>
    internal static void OnOwnHookHit(RescueHook hook, bool hitNothing)
    {
        Character thrower = hook.item.holderCharacter;
        if (!ModState.Active || hitNothing || thrower == null || !thrower.IsLocal || _meter <= 0f)
        {
            return;
        }
        if (LocalBuried)
        {
            hook.photonView.RPC("RPCA_LetGo", RpcTarget.All);
            return;
        }
        _meter -= Plugin.MesaQuicksandPullRelief.Value;
        if (_meter <= 0f)
        {
            _meter = 0f;
            SyncStage(thrower, false);
            Plugin.Log.LogInfo("[MesaQuicksand] フックで流砂から抜け出しました。");
            return;
        }
        SyncStage(thrower, false);
        hook.photonView.RPC("RPCA_LetGo", RpcTarget.All);
    }

    /// <summary>
    /// Another player's hook on the local player applies one Help. If that does not free them, the
    /// hook is remembered, so AllowHookForce refuses its pull force.
    /// </summary>
    internal static void OnHookedByOther(RescueHook hook, Character target)
    {
        if (!ModState.Active || !target.IsLocal || _meter <= 0f)
        {
            return;
        }
        if (LocalBuried)
        {
            _blockedHelpHook = hook;
            return;
        }
        if (Help(target))
        {
            _blockedHelpHook = null;
            return;
        }
        _blockedHelpHook = hook;
    }

    internal static bool AllowHookForce(Character character)
    {
        // Refuses force only while the remembered hook is still pulling this character. Anything
        // else forgets the hook.
        if (_blockedHelpHook == null || !character.IsLocal)
        {
            return true;
        }
        if (!_blockedHelpHook.isPulling || _blockedHelpHook.targetPlayer != character)
        {
            _blockedHelpHook = null;
            return true;
        }
        return false;
    }

    internal static void OnTornadoCaught(Character character)
    {
        // A tornado clears the whole meter, unless the player is buried.
        if (!ModState.Active || !character.IsLocal || _meter <= 0f || LocalBuried)
        {
            return;
        }
        _meter = 0f;
        SyncStage(character, false);
        Plugin.Log.LogInfo("[MesaQuicksand] 竜巻に巻き込まれて流砂から引っ張り出されました。");
    }

    internal static bool CanBeHelped(Character target)
    {
        // Based on the received stage, so it works for remote characters. Only stages 1 to
        // MaxStage - 1 can be helped.
        return ModState.Active && _sinkers.TryGetValue(target, out Sinker sinker)
            && sinker.Stage > 0 && sinker.Stage < MaxStage;
    }

    internal static bool AllowHandPull(Character character)
    {
        if (!InReach || !ModState.Active || !character.IsLocal || _meter <= 0f)
        {
            return true;
        }
        if (LocalBuried)
        {
            return false;
        }
        float now = Time.time;
        // Calls closer together than HelpSessionGap form one session. The first call of a session
        // applies Help, and later calls apply it again every HelpRepeatSeconds. For example, with
        // a repeat of 1 s and calls each frame for 2.5 s, help lands at 0, 1 and 2 s.
        bool newSession = now - _lastHelp > HelpSessionGap;
        _lastHelp = now;
        if (newSession || now - _lastHelpApplied >= Plugin.MesaQuicksandHelpRepeatSeconds.Value)
        {
            _lastHelpApplied = now;
            return Help(character);
        }
        // Between helps, the pull goes through only if the meter is already empty.
        return _meter <= 0f;
    }

    /// <summary>
    /// Subtracts the pull relief, clamps the meter at zero, broadcasts, and reports whether the
    /// player is now free.
    /// </summary>
    private static bool Help(Character character)
    {
        _meter -= Plugin.MesaQuicksandPullRelief.Value;
        bool freed = _meter <= 0f;
        if (freed)
        {
            _meter = 0f;
            Plugin.Log.LogInfo("[MesaQuicksand] 手助けで流砂から抜け出しました。");
        }
        SyncStage(character, false);
        return freed;
    }

    #endregion

    #region 流砂の見た目(回転・渦)

    private static Material _swirlMaterial;
    private static Mesh _swirlMesh;
    /// <summary>
    /// The material and disc mesh are shared by all swirls. The source search runs once per process
    /// and is not reset with the map.
    /// </summary>
    private static bool _searchedSwirl;

    private static void UpdateSwirl(Sinker sinker)
    {
        // Shown only above SwirlStage and after a surface has been found.
        bool active = sinker.Stage > SwirlStage && sinker.HasSurface;
        if (!active)
        {
            if (sinker.Swirl != null)
            {
                UnityEngine.Object.Destroy(sinker.Swirl);
                sinker.Swirl = null;
            }
            return;
        }
        if (sinker.Swirl == null)
        {
            try
            {
                sinker.Swirl = CreateSwirl();
            }
            catch (Exception error)
            {
                Plugin.Log.LogError("[MesaQuicksand] 流砂の渦を作れませんでした: " + error);
                // On failure an empty object stands in, so creation is not retried every frame.
                sinker.Swirl = new GameObject("DontTouchTheGround_QuicksandSwirl");
            }
        }
        Vector3 hip = sinker.Character.GetBodypartRig(BodypartType.Hip).position;
        // On slopes steeper than a normal with y of 0.3, the swirl lies flat instead of following
        // the normal.
        Vector3 surfaceUp = sinker.SurfaceNormal.y > 0.3f ? sinker.SurfaceNormal : Vector3.up;
        sinker.Swirl.transform.SetPositionAndRotation(
            new Vector3(hip.x, sinker.Surface, hip.z) + surfaceUp * SwirlLift,
            Quaternion.FromToRotation(Vector3.up, surfaceUp)
                * Quaternion.Euler(0f, Time.time * SwirlTurnSpeed, 0f));
    }

    /// <summary>
    /// The sand disc is added only if a source material was found. Each configured loop name
    /// becomes a looping AudioSource on the same root, so destroying the swirl stops the sounds.
    /// </summary>
    private static GameObject CreateSwirl()
    {
        FindSwirlSources();
        GameObject root = new("DontTouchTheGround_QuicksandSwirl");
        if (_swirlMaterial != null)
        {
            GameObject sand = new("Sand");
            sand.transform.SetParent(root.transform, false);
            sand.AddComponent<MeshFilter>().sharedMesh = _swirlMesh ?? (_swirlMesh = CreateDiscMesh());
            MeshRenderer renderer = sand.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _swirlMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
        foreach (string name in Plugin.MesaQuicksandSwirlLoops.Value.Split(','))
        {
            Sound sound = Resolve(name.Trim());
            if (sound?.Clip == null)
            {
                continue;
            }
            AudioSource audio = root.AddComponent<AudioSource>();
            Configure(audio, sound);
            audio.loop = true;
            audio.Play();
        }
        return root;
    }

    private static void FindSwirlSources()
    {
        if (_searchedSwirl)
        {
            return;
        }
        _searchedSwirl = true;
        foreach (Antlion antlion in Resources.FindObjectsOfTypeAll<Antlion>())
        {
            // Objects outside a valid scene, such as unloaded assets, are skipped.
            if (!antlion.gameObject.scene.IsValid())
            {
                continue;
            }
            Transform slide = antlion.transform.Find("Hill/Slide");
            var filter = slide != null ? slide.GetComponent<MeshFilter>() : null;
            var renderer = slide != null ? slide.GetComponent<MeshRenderer>() : null;
            if (filter == null || filter.sharedMesh == null || renderer == null || renderer.sharedMaterial == null)
            {
                continue;
            }
            // Copies the first usable Antlion slide material, so that changing _Str does not
            // affect the original.
            _swirlMaterial = new Material(renderer.sharedMaterial) { name = "DontTouchTheGround_QuicksandSand" };
            if (_swirlMaterial.HasProperty("_Str"))
            {
                _swirlMaterial.SetFloat("_Str", 1f);
            }
            Plugin.Log.LogInfo("[MesaQuicksand] アリジゴクの砂: " + renderer.sharedMaterial.name
                + " (シェーダー " + renderer.sharedMaterial.shader.name + ", "
                + $"メッシュ {filter.sharedMesh.name} 大きさ{filter.sharedMesh.bounds.size}, 向き{slide.rotation.eulerAngles})");
            break;
        }
        Plugin.Log.LogInfo("[MesaQuicksand] 流砂の見た目: アリジゴクの砂" + (_swirlMaterial != null ? "あり" : "なし"));
    }

    /// <summary>
    /// Builds a flat disc of SwirlRings rings by SwirlSegments segments: 9 × 41 = 369 vertices and
    /// 8 × 40 × 2 = 640 triangles. The last segment repeats the first angle, so u runs from 0 to 2
    /// without wrapping.
    /// </summary>
    private static Mesh CreateDiscMesh()
    {
        List<Vector3> vertices = new();
        List<Vector2> uvs = new();
        List<int> triangles = new();
        for (int ring = 0; ring <= SwirlRings; ring++)
        {
            float radius = SwirlRadius * ring / SwirlRings;
            for (int segment = 0; segment <= SwirlSegments; segment++)
            {
                float angle = 2f * Mathf.PI * segment / SwirlSegments;
                vertices.Add(new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
                uvs.Add(new Vector2((float)segment / SwirlSegments * 2f, (float)ring / SwirlRings));
            }
        }
        int row = SwirlSegments + 1;
        for (int ring = 0; ring < SwirlRings; ring++)
        {
            for (int segment = 0; segment < SwirlSegments; segment++)
            {
                int inner = ring * row + segment;
                int outer = inner + row;
                triangles.AddRange(new[] { inner, inner + 1, outer, inner + 1, outer + 1, outer });
            }
        }
        Mesh mesh = new() { name = "DontTouchTheGround_QuicksandDisc" };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    #endregion


    #region アリジゴクの罠の音

    private static bool _loggedCandidates;

    /// <summary>
    /// Defaults to a fully 3D source at the resolved volume. If a template exists, it copies the
    /// template's mixer group and distance falloff, including a custom rolloff curve.
    /// </summary>
    private static void Configure(AudioSource audio, Sound source)
    {
        audio.clip = source.Clip;
        audio.volume = source.Volume;
        audio.spatialBlend = 1f;
        AudioSource template = source.Template;
        if (template != null)
        {
            audio.outputAudioMixerGroup = template.outputAudioMixerGroup;
            audio.spatialBlend = template.spatialBlend;
            audio.rolloffMode = template.rolloffMode;
            audio.minDistance = template.minDistance;
            audio.maxDistance = template.maxDistance;
            audio.dopplerLevel = template.dopplerLevel;
            if (template.rolloffMode == AudioRolloffMode.Custom)
            {
                audio.SetCustomCurve(AudioSourceCurveType.CustomRolloff, template.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
        }
    }

    /// <summary>
    /// Plays the configured deep sound at the character. A raw clip gets a temporary object,
    /// destroyed 0.2 s after the clip ends.
    /// </summary>
    private static void PlayDeepSound(Character character)
    {
        Sound sound = Resolve(Plugin.MesaQuicksandDeepSound.Value.Trim());
        if (sound == null)
        {
            return;
        }
        if (sound.Sfx != null)
        {
            sound.Sfx.Play(character.Center);
            return;
        }
        GameObject holder = new("DontTouchTheGround_QuicksandSound");
        holder.transform.position = character.Center;
        AudioSource audio = holder.AddComponent<AudioSource>();
        Configure(audio, sound);
        audio.loop = false;
        audio.Play();
        UnityEngine.Object.Destroy(holder, sound.Clip.length + 0.2f);
    }

    public static void ResetSounds()
    {
        _sounds.Clear();
    }

    /// <summary>
    /// An empty name or "none" means no sound. Failures in the search are logged and cached as not
    /// found.
    /// </summary>
    private static Sound Resolve(string name)
    {
        if (name.Length == 0 || name.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (_sounds.TryGetValue(name, out Sound cached))
        {
            return cached;
        }
        Sound found = null;
        try
        {
            found = Find(name);
        }
        catch (Exception error)
        {
            Plugin.Log.LogError("[MesaQuicksand] 音「" + name + "」を探せませんでした: " + error);
        }
        _sounds[name] = found;
        Plugin.Log.LogInfo(found == null
            ? "[MesaQuicksand] 音「" + name + "」が見つかりません(読み込まれていないか、名前の違い)。"
            : found.Sfx != null
                ? "[MesaQuicksand] 音「" + name + "」: 効果音(SFX_Instance)"
                : $"[MesaQuicksand] 音「{name}」: 音声ファイル(AudioClip {found.Clip.length:F1}秒, 音量{found.Volume:F2}, "
                  + "元の鳴らし方: " + (found.Template != null ? found.Template.name : "なし") + ")");
        return found;
    }

    private static Sound Find(string name)
    {
        LogCandidates();
        // "auto" stands for a fixed SFX name.
        if (name.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            name = "SFXI SandLion 1";
        }
        // Game SFX objects are matched first, by exact name ignoring case. Raw clips are tried
        // only if none matches.
        foreach (SFX_Instance sfx in Resources.FindObjectsOfTypeAll<SFX_Instance>())
        {
            if (sfx.name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return new Sound { Sfx = sfx };
            }
        }

        AudioClip clip = null;
        foreach (AudioClip candidate in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (candidate.name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                clip = candidate;
                break;
            }
        }
        if (clip == null)
        {
            return null;
        }
        Sound found = new() { Clip = clip };
        float loudest = 0f;
        AudioSource fallback = null;
        // The template is the loudest scene source already using this clip. Failing that, it is
        // the first scene source with a mixer group and spatial blend above 0.5.
        foreach (AudioSource audio in Resources.FindObjectsOfTypeAll<AudioSource>())
        {
            if (!audio.gameObject.scene.IsValid())
            {
                continue;
            }
            if (audio.clip == clip && (found.Template == null || audio.volume > loudest))
            {
                found.Template = audio;
                loudest = audio.volume;
            }
            else if (fallback == null && audio.outputAudioMixerGroup != null && audio.spatialBlend > 0.5f)
            {
                fallback = audio;
            }
        }
        // For example, sources at 0.3 and 0.8 give a volume of 0.8. A loudest value below 0.05
        // falls back to 0.5.
        found.Volume = loudest >= 0.05f ? loudest : 0.5f;
        found.Template ??= fallback;
        return found;
    }

    /// <summary>
    /// Runs once, logging every SFX and clip name that contains a keyword, to help choose
    /// configuration values.
    /// </summary>
    private static void LogCandidates()
    {
        if (_loggedCandidates)
        {
            return;
        }
        _loggedCandidates = true;
        var effects = new List<string>();
        foreach (SFX_Instance sfx in Resources.FindObjectsOfTypeAll<SFX_Instance>())
        {
            if (SoundKeywords.Any(k => sfx.name.ToLowerInvariant().Contains(k)))
            {
                effects.Add(sfx.name);
            }
        }
        var files = new List<string>();
        foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (SoundKeywords.Any(k => clip.name.ToLowerInvariant().Contains(k)))
            {
                files.Add(clip.name);
            }
        }
        effects.Sort();
        files.Sort();
        Plugin.Log.LogInfo("[MesaQuicksand] 音の候補(効果音): " + string.Join(", ", effects));
        Plugin.Log.LogInfo("[MesaQuicksand] 音の候補(音声ファイル): " + string.Join(", ", files));
    }

    #endregion


    #region デバッグ表示

    private static GUIStyle _debugStyle;
    private static string _debugGround;

    /// <summary>
    /// Draws the overlay with GUI.Label, so it must run during Unity's GUI pass. It is shown while
    /// the meter, the sent stage or the ground text is set.
    /// </summary>
    public static void DrawDebug()
    {
        bool hasGround = _debugGround != null;
        if (!Plugin.ShowQuicksandMeter.Value || !ModState.Active
            || (_meter <= 0f && _sentStage <= 0 && !hasGround))
        {
            return;
        }

        _debugStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, wordWrap = true };
        string text = "Quicksand " + _meter.ToString("F1") + " / " + MaxStage + "  (stage " + _sentStage + ")"
            + "\nGround: " + (_debugGround ?? "-");
        Character character = Character.localCharacter;
        if (character != null && _sinkers.TryGetValue(character, out Sinker own))
        {
            text += "\nDepth " + own.Depth.ToString("F2") + " m / eyes " + (own.StandHead - EyeMargin).ToString("F2") + " m";
        }
        Rect rect = new(20f, 20f, 1200f, 160f);
        _debugStyle.normal.textColor = Color.black;
        // A black copy offset by 2 pixels acts as a shadow under the coloured text, which turns
        // orange above a meter of 10.
        GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, _debugStyle);
        _debugStyle.normal.textColor = _meter > FastStage ? new Color(1f, 0.55f, 0.2f) : new Color(1f, 0.9f, 0.6f);
        GUI.Label(rect, text, _debugStyle);
    }

    #endregion

}

}
