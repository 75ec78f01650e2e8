/*
 * Turns objects on the Roots ground into spore hazards by tracking how long players stay on them,
 * and runs once per frame from Tick. Each client indexes the Roots colliders into groups whose key
 * is a hash that must match on every client, then reports which group its own character is on. The
 * master client alone keeps the meters, turns them into codes and broadcasts them. Every client
 * applies those codes in SetLevels by cloning and tinting materials and adding spore modifiers,
 * and Animate fades the tint and restores objects that reach zero. All state is static and is
 * cleared by ResetAll when the map changes or the feature is off.
 */
using System.Collections.Generic;
using DontTouchTheGround.Network;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;

namespace DontTouchTheGround.HotGround
{
  /// <summary>
  /// Things on the Roots that players keep standing on, or keep climbing, turn into a
  /// spore hazard over time and take on the poison colour. The master client keeps a
  /// meter per thing from the contact reports of every client and broadcasts the
  /// levels; every client tints the thing step by step and adds the spore effect once
  /// it is fully infected. Without contact the meter drains and the thing recovers.
  /// </summary>
  internal static class RootsInfection
  {
    /// <summary>
    /// Number of tint levels: a meter runs from 0 to Steps, and a code sent over the network
    /// carries this level below InfectedFlag.
    /// </summary>
    public const int Steps = 10;
    /// <summary>
    /// Probe distance passed to HazardGround.TryGetGroundUnder when looking for the group under a
    /// grounded character.
    /// </summary>
    private const float GroundProbeDistance = 2.5f;
    /// <summary>
    /// Seconds after the last time on an object during which an airborne character still keeps that
    /// key, so a short hop does not clear it.
    /// </summary>
    private const float AirGrace = 1f;
    /// <summary>
    /// Reports go out at most every 0.5 s, and ContactGrace on the master is 1.5 s, so a steady
    /// contact never lets the meter switch to draining between two reports.
    /// </summary>
    private const float ReportInterval = 0.5f;
    /// <summary>
    /// Minimum spacing between spore doses for a character holding a fully infected vine.
    /// </summary>
    private const float HoldInterval = 0.75f;
    /// <summary>
    /// A meter counts as touched while its last report is at most this many seconds old.
    /// </summary>
    private const float ContactGrace = 1.5f;
    /// <summary>
    /// The levels are repeated at this interval so that somebody who joined a moment
    /// ago gets the current picture, not only those in the room when a value changes.
    /// </summary>
    private const float ResendInterval = 5f;
    /// <summary>
    /// Seconds the tint takes to fade one level: the full ten levels take 10 × 0.3 = 3 s.
    /// </summary>
    private const float StepFadeSeconds = 0.3f;
    /// <summary>
    /// Limits used by ObjectTop: a parent with more mesh renderers or colliders than these is
    /// treated as too big to be one object.
    /// </summary>
    private const int MaxObjectRenderers = 80;
    private const int MaxObjectColliders = 40;

    /// <summary>
    /// Added to a level when it is sent if that object is already a finished spore
    /// field. Kept apart from the level itself, which never exceeds <see cref="Steps"/>.
    /// </summary>
    private const int InfectedFlag = 100;

    /// <summary>
    /// Colliders on these layers are never candidates.
    /// </summary>
    private static readonly int TerrainLayer = LayerMask.NameToLayer("Terrain");
    private static readonly int WaterLayer = LayerMask.NameToLayer("Water");

    /// <summary>
    /// Compared by identity each tick to detect a new map; _roots is derived from it lazily and
    /// dropped on reset.
    /// </summary>
    private static MapHandler _map;
    private static SegmentGround _roots;

    /// <summary>
    /// An infectable thing on the Roots: its top transform and the colliders that
    /// belong to it.
    /// </summary>
    private sealed class Group
    {
      /// <summary>
      /// The transform from which the group key is computed; it can become null once the object is
      /// unloaded, which Animate checks.
      /// </summary>
      public Transform Top;
      /// <summary>
      /// Candidate colliders found while indexing; vine groups made only from VinesAndBridges start
      /// with none.
      /// </summary>
      public readonly List<Collider> Colliders = new List<Collider>();
    }

    /// <summary>
    /// Groups by key, plus the reverse map from each collider to its key, which is filled by
    /// EnsureIndex and extended by GroupOf.
    /// </summary>
    private static readonly Dictionary<int, Group> _groups = new Dictionary<int, Group>();
    private static readonly Dictionary<Collider, int> _colliderGroup = new Dictionary<Collider, int>();

    /// <summary>
    /// Key of the thing the local character is standing on or holding, -1 for none.
    /// </summary>
    private static int _standingKey = -1;
    /// <summary>
    /// Time of the last frame the character was on or holding a group; drives the AirGrace check.
    /// </summary>
    private static float _lastStanding = -1f;

    /// <summary>
    /// Master-only contact meter. Infected switches on only at Steps and off only at 0, so an
    /// object that is draining stays a spore field until it is fully clean.
    /// </summary>
    private sealed class Meter
    {
      public float Value;
      public bool Infected;
      /// <summary>
      /// Starts far in the past so a meter without any report counts as not touched.
      /// </summary>
      public float LastContact = -100f;
    }

    /// <summary>
    /// Meters by key, and the last code sent for each key, which UpdateMaster compares against to
    /// decide whether to broadcast.
    /// </summary>
    private static readonly Dictionary<int, Meter> _meters = new Dictionary<int, Meter>();
    private static readonly Dictionary<int, int> _sent = new Dictionary<int, int>();

    /// <summary>
    /// What one client has changed on one object: its tint, material clones and spore components.
    /// </summary>
    private sealed class Infected
    {
      public Group Group;
      /// <summary>
      /// Amount is the tint fraction now shown (0 to 1) and moves towards Level / Steps, which is
      /// the target last received.
      /// </summary>
      public float Amount;
      public int Level;
      public bool SporesOn;
      /// <summary>
      /// Each modifier and marker added by SetSpores, kept so that exactly these are destroyed
      /// later.
      /// </summary>
      public readonly List<(CollisionModifier modifier, HotGroundMarker marker)> Effects = new List<(CollisionModifier, HotGroundMarker)>();
      /// <summary>
      /// The original shared materials of each renderer and the clones put in their place.
      /// </summary>
      public readonly List<(Renderer renderer, Material[] original, Material[] looks)> Renderers = new List<(Renderer, Material[], Material[])>();
      /// <summary>
      /// Each colour property on a clone, with its untinted and fully tinted values, lerped by
      /// Amount.
      /// </summary>
      public readonly List<(Material material, int property, Color original, Color target)> Colors = new List<(Material, int, Color, Color)>();
    }

    private static readonly Dictionary<int, Infected> _infected = new Dictionary<int, Infected>();
    /// <summary>
    /// Renderers whose materials an infection has already replaced.
    /// </summary>
    private static readonly HashSet<Renderer> _claimed = new HashSet<Renderer>();

    /// <summary>
    /// Runs every frame: reset check, contact report, master meter update and animation, in that
    /// order.
    /// </summary>
    public static void Tick()
    {
      // A new map handler means a new level: start over.
      MapHandler current = Singleton<MapHandler>.Instance;
      if (current != _map)
      {
        // Renderers of the old map do not get their original materials back; only the clones are
        // destroyed and the claims dropped.
        ResetAll(restoreOriginals: false);
        _map = current;
      }
      // When the mod or the feature is off, everything tinted is restored with its original
      // materials.
      if (_map == null || !ModState.Active || !Plugin.RootsInfectionEnabled.Value)
      {
        if (_infected.Count > 0 || _meters.Count > 0)
          ResetAll(restoreOriginals: true);
        return;
      }
      // Built once per map and kept until ResetAll.
      if (_roots == null)
        _roots = SegmentGround.ForBiome(_map, Biome.BiomeType.Roots);
      // With no Roots ground on this map there is nothing to index or track.
      if (_roots.IsEmpty)
        return;

      ReportLocalCharacter();
      if (PhotonNetwork.IsMasterClient)
        UpdateMaster();
      Animate();
    }

    /// <summary>
    /// Clears every table; resetting _indexed makes the next EnsureIndex walk the new hierarchy.
    /// </summary>
    private static void ResetAll(bool restoreOriginals)
    {
      foreach (Infected state in _infected.Values)
        Restore(state, restoreOriginals);
      _infected.Clear();
      _claimed.Clear();
      _groups.Clear();
      _colliderGroup.Clear();
      _indexed = false;
      _roots = null;
      _meters.Clear();
      _sent.Clear();
      _standingKey = -1;
    }

    // ---------------------------------------------------------------------
    // Index
    // ---------------------------------------------------------------------

    private static bool _indexed;
    /// <summary>
    /// Time gates for contact reports, held-vine spore doses and master resends.
    /// </summary>
    private static float _nextReport;
    private static float _nextHoldSpores;
    private static float _nextResend;
    /// <summary>
    /// Makes sure the material log in Begin is written only once per session.
    /// </summary>
    private static bool _loggedLook;

    /// <summary>
    /// Builds the groups once per reset. _indexed is set before the walk, so the walk runs at most
    /// once even if it stops partway.
    /// </summary>
    private static void EnsureIndex()
    {
      if (_indexed || _map == null || _roots == null)
        return;
      _indexed = true;

      // Keys where two different tops hashed or named the same.
      HashSet<int> clashing = new HashSet<int>();
      foreach (Transform biome in HazardGround.GetBiomeRoots(_map, Biome.BiomeType.Roots))
      {
        foreach (Collider collider in biome.GetComponentsInChildren<Collider>(true))
        {
          if (!IsCandidate(collider))
            continue;
          // Colliders under the same top get the same key and share one group; a second top with
          // that key is a clash.
          Transform top = ObjectTop(collider.transform);
          int key = KeyOf(top.gameObject);
          if (!_groups.TryGetValue(key, out Group group))
          {
            group = new Group { Top = top };
            _groups[key] = group;
          }
          else if (group.Top != top)
          {
            // Two things sharing one key cannot be told apart; both are left out.
            clashing.Add(key);
            continue;
          }
          group.Colliders.Add(collider);
        }

        // Vines and vine bridges become things of their own, even without a
        // candidate collider.
        foreach (Transform bridge in VinesAndBridges(biome))
        {
          if (!_roots.Contains(bridge))
            continue;
          int key = KeyOf(bridge.gameObject);
          if (!_groups.ContainsKey(key))
            _groups[key] = new Group { Top = bridge };
        }
      }
      // Removed only after the walk, so a clashing key loses the colliders that were added before
      // the clash too.
      foreach (int key in clashing)
        _groups.Remove(key);

      // The reverse map is built after the removal, so colliders of removed groups never map to a
      // key.
      int colliders = 0;
      foreach (KeyValuePair<int, Group> pair in _groups)
        foreach (Collider collider in pair.Value.Colliders)
        {
          _colliderGroup[collider] = pair.Key;
          colliders++;
        }
      Plugin.Log.LogInfo(
        $"[RootsInfection] 胞子化しうる物: {_groups.Count}個 (当たり判定{colliders}個, " +
        $"同じ名前・位置で見分けられず対象外: {clashing.Count}個)");
    }

    /// <summary>
    /// Every vine under the root, as its bridge if it hangs in one, and every bridge.
    /// </summary>
    private static IEnumerable<Transform> VinesAndBridges(Transform root)
    {
      // A bridge can be yielded once per vine and again on its own; callers only add a key when it
      // is missing, so repeats do nothing.
      foreach (JungleVine vine in root.GetComponentsInChildren<JungleVine>(true))
      {
        BreakableBridge bridge = vine.GetComponentInParent<BreakableBridge>(true);
        yield return bridge != null ? bridge.transform : vine.transform;
      }
      foreach (BreakableBridge bridge in root.GetComponentsInChildren<BreakableBridge>(true))
        yield return bridge.transform;
    }

    /// <summary>
    /// The infection is sent to remote clients by this number, so it has to be the
    /// same number on every client.
    /// </summary>
    private static int KeyOf(GameObject go) =>
      unchecked((int)HazardGround.StableHash(HazardGround.SelectionKey(go)));

    /// <summary>
    /// Decides whether a collider can become part of an infectable group.
    /// </summary>
    private static bool IsCandidate(Collider collider)
    {
      if (_roots == null)
        return false;
      GameObject go = collider.gameObject;
      Transform t = go.transform;
      bool vineLike = t.GetComponentInParent<JungleVine>(true) != null
                      || t.GetComponentInParent<BreakableBridge>(true) != null;

      // Trigger colliders count only on vines and bridges.
      if (collider.isTrigger && !vineLike)
        return false;
      // Terrain, water, colliders that already have a CollisionModifier, and anything outside the
      // Roots segment are excluded.
      if (go.layer == TerrainLayer || go.layer == WaterLayer
          || go.TryGetComponent(out CollisionModifier _) || !_roots.Contains(t))
        return false;
      if (!vineLike && t.GetComponentInParent<IInteractible>(true) != null)
        return false;      // campfires, chests, luggage: furniture is not infected
      // These types are excluded even on vines and bridges, unlike the IInteractible check above.
      if (t.GetComponentInParent<Luggage>(true) != null
          || t.GetComponentInParent<RespawnChest>(true) != null
          || t.GetComponentInParent<Campfire>(true) != null
          || t.GetComponentInParent<Item>(true) != null)
        return false;
      if (t.GetComponentInParent<Character>(true) != null)
        return false;      // don't stain bodies
      return true;
    }

    /// <summary>
    /// The top of the thing a transform belongs to: its bridge or vine if it has one,
    /// else the highest parent that is not a biome or segment container and stays
    /// within the renderer and collider limits.
    /// </summary>
    private static Transform ObjectTop(Transform t)
    {
      // A bridge wins over a vine, which matches HeldVineKey and VinesAndBridges, so every vine in
      // a bridge maps to the bridge key.
      BreakableBridge bridge = t.GetComponentInParent<BreakableBridge>(true);
      if (bridge != null)
        return bridge.transform;
      JungleVine vine = t.GetComponentInParent<JungleVine>(true);
      if (vine != null)
        return vine.transform;

      Transform top = t;
      // Walks up while the parent is no container and still small. For example, a rock with 3
      // renderers under a cluster of 100 stops at the rock, because that parent has more than
      // MaxObjectRenderers.
      while (top.parent != null
             && !IsRootsContainer(top.parent)
             && top.parent.GetComponentsInChildren<MeshRenderer>(true).Length <= MaxObjectRenderers
             && top.parent.GetComponentsInChildren<Collider>(true).Length <= MaxObjectColliders)
        top = top.parent;
      return top;
    }

    /// <summary>
    /// True for a segment parent, a segment campfire or a biome root: walking up into
    /// one would make everything in it one thing.
    /// </summary>
    private static bool IsRootsContainer(Transform t)
    {
      // Checks every segment of the map for a parent or campfire that is this transform.
      if (_map != null && System.Array.Exists(_map.segments, s =>
            (s.segmentParent != null && s.segmentParent.transform == t)
            || (s.segmentCampfire != null && s.segmentCampfire.transform == t)))
        return true;
      return t.GetComponent<Biome>() != null;
    }

    // ---------------------------------------------------------------------
    // Meter (master only)
    // ---------------------------------------------------------------------

    /// <summary>
    /// What the local character is on: the vine they are holding, else the ground
    /// under them while grounded, kept for a short grace while airborne. Reported to
    /// the master at intervals.
    /// </summary>
    private static void ReportLocalCharacter()
    {
      // Clears the key while dead or not fully conscious, so nothing is reported.
      Character character = Character.localCharacter;
      if (character == null || character.data.dead || !character.data.fullyConscious)
      {
        _standingKey = -1;
        return;
      }
      EnsureIndex();

      // A held vine takes priority over the ground probe and also gives spore doses.
      int heldVine = HeldVineKey(character);
      if (heldVine != -1)
      {
        _standingKey = heldVine;
        _lastStanding = Time.time;
        ApplyHeldVineSpores(character, heldVine);
      }
      else if (character.data.isClimbingAnything)
        _standingKey = -1;
      else if (character.data.isGrounded)
      {
        // Cleared first so ground that belongs to no group leaves no stale key.
        _standingKey = -1;
        // GroupOf returns null for colliders that are not infectable.
        if (HazardGround.TryGetGroundUnder(character, GroundProbeDistance, out RaycastHit hit)
            && GroupOf(hit.collider) is int key)
        {
          _standingKey = key;
          _lastStanding = Time.time;
        }
      }
      else if (Time.time - _lastStanding > AirGrace)
        _standingKey = -1;

      // Reports only while on a group, at most once per ReportInterval.
      if (_standingKey == -1 || Time.time < _nextReport)
        return;
      _nextReport = Time.time + ReportInterval;
      DontTouchTheGroundNetwork.SendRootsContact(_standingKey);
    }

    /// <summary>
    /// The group a collider belongs to. Vine and bridge colliders not seen while
    /// indexing are looked up by their top and remembered.
    /// </summary>
    private static int? GroupOf(Collider collider)
    {
      // Known colliders are answered from the cache.
      if (_colliderGroup.TryGetValue(collider, out int key))
        return key;
      Transform t = collider.transform;
      if (t.GetComponentInParent<JungleVine>(true) == null
          && t.GetComponentInParent<BreakableBridge>(true) == null)
        return null;

      // The top's key must already be a group from indexing; new colliders are then cached under
      // it.
      key = KeyOf(ObjectTop(t).gameObject);
      if (!_groups.ContainsKey(key))
        return null;
      _colliderGroup[collider] = key;
      return key;
    }

    /// <summary>
    /// Key of the vine, or of its bridge, the character is climbing; -1 if none is known.
    /// </summary>
    private static int HeldVineKey(Character character)
    {
      // Only a vine-climbing character with a held vine counts.
      JungleVine vine = character.data.isVineClimbing ? character.data.heldVine : null;
      if (vine == null)
        return -1;
      BreakableBridge bridge = vine.GetComponentInParent<BreakableBridge>(true);
      // Keyed like ObjectTop: the bridge first, else the vine.
      int key = KeyOf(bridge != null ? bridge.gameObject : vine.gameObject);
      return _groups.ContainsKey(key) ? key : -1;
    }

    private static void ApplyHeldVineSpores(Character character, int key)
    {
      // Doses only when this client's own state for the vine has spores on, and at most once per
      // HoldInterval.
      if (!_infected.TryGetValue(key, out Infected state) || !state.SporesOn || Time.time < _nextHoldSpores)
        return;
      _nextHoldSpores = Time.time + HoldInterval;
      character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Spores, 0.025f, false, true, true, false, false);
    }

    /// <summary>
    /// A contact report received by the master: refreshes the meter of that thing,
    /// creating it if needed.
    /// </summary>
    public static void HandleContact(int key)
    {
      // Reports arriving while the feature is off are dropped, so no meter starts.
      if (!ModState.Active || !Plugin.RootsInfectionEnabled.Value)
        return;
      if (!_meters.TryGetValue(key, out Meter meter))
      {
        meter = new Meter();
        _meters[key] = meter;
      }
      meter.LastContact = Time.time;
    }

    /// <summary>
    /// Floors while touched and rounds up while draining. For example, Value 3.2 gives 3 while
    /// touched but 4 while draining, so the code shows 10 only once the meter is full and reaches 0
    /// only once it is empty. An infected meter draining at 6.3 gives 107.
    /// </summary>
    private static int Code(Meter meter, bool touching)
    {
      int level = touching ? Mathf.FloorToInt(meter.Value) : Mathf.CeilToInt(meter.Value);
      return level + (meter.Infected ? InfectedFlag : 0);
    }

    private static void UpdateMaster()
    {
      float now = Time.time;
      // Rates in levels per frame: with RootsInfectSeconds at 20, climb is 10 / 20 = 0.5 levels
      // per second, so a full meter takes 20 s. The 0.1 floor guards against zero or negative
      // settings.
      float climb = Steps / Mathf.Max(0.1f, Plugin.RootsInfectSeconds.Value) * Time.deltaTime;
      float drain = Steps / Mathf.Max(0.1f, Plugin.RootsCureSeconds.Value) * Time.deltaTime;

      bool changed = false;
      List<int> settled = null;
      foreach (KeyValuePair<int, Meter> pair in _meters)
      {
        Meter meter = pair.Value;
        // With no report for longer than ContactGrace, the meter drains.
        bool touching = now - meter.LastContact <= ContactGrace;
        meter.Value = Mathf.Clamp(meter.Value + (touching ? climb : -drain), 0f, Steps);

        // Switching only at the ends gives the latch described on Meter.
        if (meter.Value >= Steps && !meter.Infected)
        {
          meter.Infected = true;
          Plugin.Log.LogInfo($"[RootsInfection] 乗られ続けた物が胞子化しました ({Name(pair.Key)})");
        }
        else if (meter.Value <= 0f && meter.Infected)
        {
          meter.Infected = false;
          Plugin.Log.LogInfo($"[RootsInfection] 誰も乗らなくなった物が元に戻りました ({Name(pair.Key)})");
        }

        // Any code that differs from the last one sent triggers a broadcast this frame.
        int code = Code(meter, touching);
        if (!_sent.TryGetValue(pair.Key, out int sent) || sent != code)
          changed = true;

        // Untouched meters at code 0 are dropped; a new report recreates them in HandleContact.
        if (code == 0 && !touching)
          (settled ??= new List<int>()).Add(pair.Key);
      }
      if (settled != null)
        foreach (int key in settled)
          _meters.Remove(key);

      // Sends on a change, otherwise every ResendInterval while the master still has meters or
      // tinted objects. The last change sends an empty list, which tells clients to clear
      // everything.
      if (!changed && (now < _nextResend || (_meters.Count <= 0 && _infected.Count <= 0)))
        return;
      _nextResend = now + ResendInterval;
      // Rebuilt from scratch so that removed keys are forgotten.
      _sent.Clear();
      List<int> keys = new List<int>();
      List<int> codes = new List<int>();
      foreach (KeyValuePair<int, Meter> p in _meters)
      {
        // Code-0 meters are recorded as sent but not included; clients treat any key that is not
        // mentioned as level 0.
        int code = Code(p.Value, now - p.Value.LastContact <= ContactGrace);
        _sent[p.Key] = code;
        if (code == 0)
          continue;
        // Every meter that is still partly there is sent with its full level: it is a
        // set level, not progress, so applying the same message twice changes nothing.
        keys.Add(p.Key);
        codes.Add(code);
      }

      DontTouchTheGroundNetwork.BroadcastRootsLevels(keys.ToArray(), codes.ToArray());
    }

    /// <summary>
    /// Log label for a key: the object's path if it is still known, else the number.
    /// </summary>
    private static string Name(int key) =>
      _groups.TryGetValue(key, out Group group) && group.Top != null
        ? HazardGround.GetPath(group.Top)
        : key.ToString();

    // ---------------------------------------------------------------------
    // Levels on every client
    // ---------------------------------------------------------------------

    /// <summary>
    /// Applies the <see cref="Code"/> values received from the master: each mentioned
    /// thing gets its level and its spores, every other infected thing goes back to
    /// level 0 without spores. Repeating the message changes nothing.
    /// </summary>
    public static void SetLevels(int[] keys, int[] levels)
    {
      // Ignored when off or when the two arrays differ in length.
      if (_map == null || !ModState.Active || !Plugin.RootsInfectionEnabled.Value
          || keys.Length != levels.Length)
        return;
      EnsureIndex();

      HashSet<int> mentioned = new HashSet<int>();
      for (int i = 0; i < keys.Length; i++)
      {
        int key = keys[i];
        mentioned.Add(key);
        // States are created on first mention; keys this client has not indexed are skipped.
        if (!_infected.TryGetValue(key, out Infected state))
        {
          if (!_groups.TryGetValue(key, out Group group) || group.Top == null)
            continue;      // unknown on this client
          state = Begin(group);
          _infected[key] = state;
        }
        // Decodes a code, for example 107 gives level 7 with spores on. The clamp keeps any value
        // within 0 to Steps.
        state.Level = Mathf.Clamp(levels[i] % InfectedFlag, 0, Steps);
        SetSpores(state, levels[i] >= InfectedFlag);
      }
      // The message lists every nonzero meter, so any state it does not mention drops to 0.
      foreach (KeyValuePair<int, Infected> pair in _infected)
        if (!mentioned.Contains(pair.Key))
        {
          pair.Value.Level = 0;
          SetSpores(pair.Value, false);
        }
    }

    /// <summary>
    /// Adds or removes the spore hazard: on vines and bridges on every collider under
    /// the top, elsewhere on the colliders of the group. Colliders that already carry
    /// a modifier are left alone.
    /// </summary>
    private static void SetSpores(Infected state, bool on)
    {
      // Repeated calls with the same value do nothing, which keeps repeated messages harmless.
      if (on == state.SporesOn)
        return;
      state.SporesOn = on;
      if (on)
      {
        Transform top = state.Group.Top;
        // Checks for a vine or bridge component on the top itself.
        bool vine = top.GetComponent<JungleVine>() != null
                    || top.GetComponent<BreakableBridge>() != null;
        IEnumerable<Collider> colliders = vine
          ? top.GetComponentsInChildren<Collider>(true)
          : state.Group.Colliders;
        foreach (Collider child in colliders)
        {
          // Skips colliders that have been destroyed and colliders that already carry a modifier,
          // such as one added by another state.
          if (child == null || child.TryGetComponent(out CollisionModifier _))
            continue;
          CollisionModifier modifier = HazardGround.CreateModifier(child.gameObject, CharacterAfflictions.STATUSTYPE.Spores);
          HotGroundMarker marker = child.gameObject.AddComponent<HotGroundMarker>();
          marker.AnyContact = true;
          marker.Group = state.Group.Top;
          state.Effects.Add((modifier, marker));
        }
      }
      else
      {
        RemoveEffects(state);
      }
    }

    /// <summary>
    /// Destroys only the components this state added, then forgets them.
    /// </summary>
    private static void RemoveEffects(Infected state)
    {
      foreach ((CollisionModifier modifier, HotGroundMarker marker) in state.Effects)
      {
        if (modifier != null)
          UnityEngine.Object.Destroy(modifier);
        if (marker != null)
          UnityEngine.Object.Destroy(marker);
      }
      state.Effects.Clear();
      state.SporesOn = false;
    }

    /// <summary>
    /// Creates a state for a group: clones the materials of its renderers, swaps them in, and
    /// records the colour properties to tint. The tint is the local character's poison colour, or a
    /// fixed green when there is no local character.
    /// </summary>
    private static Infected Begin(Group group)
    {
      Infected state = new Infected { Group = group };
      Color tint = Character.localCharacter != null
        ? Character.localCharacter.refs.afflictions.colorPoison
        : new Color(0.45f, 0.9f, 0.2f);

      // The first infection logs which materials it tints.
      List<string> looksInLog = _loggedLook ? null : new List<string>();

      foreach (Renderer renderer in VisualRenderers(group.Top))
      {
        // Two infections that reached the same renderer must not fight over it.
        if (!_claimed.Add(renderer))
          continue;

        // Only this renderer gets the clones, so other renderers sharing the originals stay
        // untouched.
        Material[] originals = renderer.sharedMaterials;
        Material[] looks = new Material[originals.Length];
        for (int m = 0; m < originals.Length; m++)
        {
          // Empty material slots stay empty in the clone array.
          if (originals[m] == null)
            continue;
          looks[m] = new Material(originals[m]) { name = "DontTouchTheGround_Infected_" + originals[m].name };

          Shader shader = looks[m].shader;
          int tinted = 0;
          // Every colour property of the shader is tinted, whatever its role.
          for (int p = 0; p < shader.GetPropertyCount(); p++)
          {
            if (shader.GetPropertyType(p) != ShaderPropertyType.Color)
              continue;
            int id = shader.GetPropertyNameId(p);
            Color old = looks[m].GetColor(id);
            // Keeps the brightness: an old colour with maximum component 0.8 gives tint × 0.8,
            // while a dark one of 0.1 is raised to tint × 0.35. Alpha stays the same.
            Color target = tint * Mathf.Max(0.35f, old.maxColorComponent);
            target.a = old.a;
            state.Colors.Add((looks[m], id, old, target));
            tinted++;
          }
          looksInLog?.Add($"{renderer.name}:{originals[m].name}({shader.name}, 色{tinted}個)");
        }

        // Swapped in at once, but until Animate moves Amount the clones look like the originals.
        renderer.sharedMaterials = looks;
        state.Renderers.Add((renderer, originals, looks));
      }

      if (looksInLog != null)
      {
        _loggedLook = true;
        Plugin.Log.LogInfo($"[RootsInfection] 色を変える例 {HazardGround.GetPath(group.Top)}: {string.Join(", ", looksInLog)}");
      }
      return state;
    }

    /// <summary>
    /// The mesh renderers of the thing plus those of its sibling visual-only LOD copies.
    /// </summary>
    private static List<Renderer> VisualRenderers(Transform top)
    {
      // Collects the renderers under the top, then those of sibling transforms that
      // HazardGround.IsVisualOnlyLod accepts, without repeats.
      List<Renderer> result = new List<Renderer>(top.GetComponentsInChildren<MeshRenderer>(true));
      Transform parent = top.parent;
      if (parent != null)
        foreach (Transform sibling in parent)
        {
          if (sibling == top || !HazardGround.IsVisualOnlyLod(sibling))
            continue;
          foreach (MeshRenderer renderer in sibling.GetComponentsInChildren<MeshRenderer>(true))
            if (!result.Contains(renderer))
              result.Add(renderer);
        }
      return result;
    }

    /// <summary>
    /// Fades the tint towards the current level, one step per StepFadeSeconds, so the
    /// full ten steps take three seconds. Things back at level 0 are restored.
    /// </summary>
    private static void Animate()
    {
      // Nothing to animate.
      if (_infected.Count == 0)
        return;
      // Amount moves 1 / (10 × 0.3) per second, so one level (0.1) takes 0.3 s.
      float step = Time.deltaTime / (Steps * StepFadeSeconds);
      List<int> finished = null;
      foreach (KeyValuePair<int, Infected> pair in _infected)
      {
        Infected state = pair.Value;
        // Its top was destroyed, so the state is restored where anything is left, and dropped.
        if (state.Group.Top == null)
        {
          // The object was unloaded.
          Restore(state, restoreOriginals: true);
          (finished ??= new List<int>()).Add(pair.Key);
          continue;
        }

        float target = state.Level / (float)Steps;
        // Materials are only written while the fade is still moving.
        if (!Mathf.Approximately(state.Amount, target))
        {
          state.Amount = Mathf.MoveTowards(state.Amount, target, step);
          foreach ((Material material, int property, Color original, Color tinted) in state.Colors)
            if (material != null)
              material.SetColor(property, Color.Lerp(original, tinted, state.Amount));
        }

        // Restored only once the target is 0 without spores and the fade has finished.
        if (state.Level == 0 && !state.SporesOn && state.Amount <= 0f)
        {
          Restore(state, restoreOriginals: true);
          (finished ??= new List<int>()).Add(pair.Key);
        }
      }
      if (finished != null)
        foreach (int key in finished)
          _infected.Remove(key);
    }

    /// <summary>
    /// Removes the spore components, drops the renderer claims, and destroys the cloned materials.
    /// </summary>
    private static void Restore(Infected state, bool restoreOriginals)
    {
      RemoveEffects(state);
      // Destroyed renderers are skipped, but their clones are still destroyed.
      foreach ((Renderer renderer, Material[] originals, Material[] looks) in state.Renderers)
      {
        if (renderer != null)
        {
          // The original materials are only put back when asked; the claim is
          // dropped either way.
          if (restoreOriginals)
            renderer.sharedMaterials = originals;
          _claimed.Remove(renderer);
        }
        // The clones are destroyed in both cases; restoreOriginals only decides whether the
        // originals go back on.
        foreach (Material looked in looks)
          if (looked != null)
            UnityEngine.Object.Destroy(looked);
      }
    }
  }
}
