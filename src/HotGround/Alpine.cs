/*
 * Turns the Alpine's tagged stone rocks and its icicles into ShakyFall objects and shares their
 * fall across clients, and separately makes long sprints on Alpine ground end in a slip.
 * AlpineShaky.Tick runs every frame. It resets all per-map state when the map changes and reverts
 * everything while the mod is dormant. Otherwise it converts the map once, then marks stood-on
 * rocks and measures the local player's standing. Local standing seconds are batched and reported,
 * AddStandTime banks them per rock index, and once the configured total is reached the rock is
 * broadcast and started through Shake. Rock indexes come from sorting entries by a
 * name-and-position key, so every client numbers them alike; the sync channel sends started rocks'
 * poses under those indexes. AlpineSlip.Tick times sprinting on Alpine terrain, and Slip knocks
 * the character over and plays the slip sound on every client.
 */
using DontTouchTheGround.Network;
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace DontTouchTheGround.HotGround;

/// <summary>
/// Turns the Alpine's stone rocks and icicles into ShakyFall objects. A rock starts
/// shaking once the climbers together have stood on it long enough; an icicle starts
/// as soon as it is touched. The poses of the started rocks are shared over the
/// world sync channel, and everything is put back when the mod goes dormant.
/// </summary>
internal static class AlpineShaky
{
    /// <summary>How far a rock's mesh is pushed out when it starts.</summary>
    const float RockPushOut = 3f;
    /// <summary>How often the standing time banked on rocks is reported.</summary>
    const float ReportInterval = 0.5f;
    /// <summary>
    /// Longest ground probe under a character; ShakeStoodOnRocks and StandingOn use the same
    /// distance, so both see the same rock.
    /// </summary>
    const float GroundProbeDistance = 2.5f;
    /// <summary>
    /// Only non-trigger MeshColliders whose GameObject carries this tag are rock candidates in
    /// Convert.
    /// </summary>
    const string RockTag = "Stone1";
    /// <summary>
    /// Transform.Find with a plain name looks only at direct children, so the icicle's Mesh and Box
    /// must sit directly under it.
    /// </summary>
    const string IcicleMeshName = "Mesh";
    const string IcicleBoxName = "Box";

    /// <summary>
    /// The map all lists below belong to; Tick compares the current MapHandler against it and
    /// clears every list on a change.
    /// </summary>
    static MapHandler _map;
    /// <summary>
    /// Gives a jolt of FallJolt times the configured share, held 0.6 s, only to a player standing
    /// on the falling rock; a share of 0.5 gives strength 4, and a share of zero or less gives no
    /// shake.
    /// </summary>
    public static void OnRockFalls(ShakyFall rock)
    {
        Character local = Character.localCharacter;
        float share = Plugin.AlpineShakyCameraShake.Value;
        if (share > 0f && local != null && GamefeelHandler.instance != null &&
            StandingOn(local) == rock) GamefeelHandler.instance.AddPerlinShake(
            FallJolt * share, 0.6f, 15f);
    }
    /// <summary>
    /// Set once per map before Convert runs and cleared by Revert or a map change; it also gates
    /// ShakyChannel.Ready, so sync waits until the indexes exist.
    /// </summary>
    static bool _converted;
    /// <summary>
    /// Time.time before which MeasureStanding holds back the next batch of pending standing.
    /// </summary>
    static float _nextReport;

    /// <summary>
    /// The camera shake while the player stands on an Alpine rock, refreshed at a
    /// fixed interval and growing from the minimum to the maximum strength.
    /// </summary>
    static float _nextCameraShake;
    const float CameraShakeInterval = 0.1f;
    const float CameraShakeMin = 1f;
    const float CameraShakeMax = 4f;

    /// <summary>How hard the camera shakes when the rock under the player falls.</summary>
    const float FallJolt = 8f;

    /// <summary>The camera share of how long a character has been on this stone.</summary>
    static void ShakeCamera(float progress)
    {
        // A share of zero or less turns the shake off entirely.
        float share = Plugin.AlpineShakyCameraShake.Value;
        if (share <= 0f || GamefeelHandler.instance == null ||
            Time.time < _nextCameraShake) return;
        // Calls closer together than CameraShakeInterval return early, so a per-frame caller
        // refreshes the shake at most ten times a second.
        _nextCameraShake = Time.time + CameraShakeInterval;
        // Example: progress 0.5 and share 1 gives Lerp(1, 4, 0.5) = 2.5; progress above 1 is
        // clamped, so strength never exceeds 4 times the share.
        float strength = Mathf.Lerp(CameraShakeMin, CameraShakeMax,
            Mathf.Clamp01(progress)) * share;
        GamefeelHandler.instance.AddPerlinShake(strength, CameraShakeHold, 15f);
    }


    /// <summary>
    /// Identifies this feature's records on the world sync; OnRested broadcasts on the same id that
    /// ShakyChannel.Id reports.
    /// </summary>
    public const byte Channel = 2;
    /// <summary>kind, x, y, z, qx, qy, qz, qw</summary>
    const int Stride = 8;
    /// <summary>
    /// Written into slot 0 of every record: AddPose picks KindRest for rested stones and KindPose
    /// for the rest.
    /// </summary>
    const float KindPose = 1f;
    const float KindRest = 2f;
    /// <summary>One registry per channel id: two owners on it would steal each other's networking.</summary>
    public static void Register() => DontTouchTheGround.Network.WorldSync.Register(_channel);
    /// <summary>
    /// The adapter the world sync calls: keys are entry indexes, and data carries Stride floats per
    /// key in the same order as the keys.
    /// </summary>
    sealed class ShakyChannel : DontTouchTheGround.Network.ISyncChannel
    {
        public byte Id => Channel;
        public int Stride => AlpineShaky.Stride;
        /// <summary>
        /// True only after this map is converted and while the mod is active, so received keys can
        /// be matched against _entries.
        /// </summary>
        public bool Ready => _converted && ModState.Active;

        public void OnReport(Photon.Realtime.Player sender, int[] keys, float[] data) { }
        public void OnState(int[] keys, float[] data)
        {
            // On the host's board a rested stone stays rested.
            bool hostBoard = PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
            // Each record is applied on its own, so one bad key skips just that record.
            for (int i = 0; i < keys.Length; i++)
            {
                int index = keys[i];
                // Keys outside this client's list, for example when fewer rocks were converted
                // here, are ignored.
                if (index < 0 || index >= _entries.Count) continue;
                ShakyFall shaky = _entries[index].Shaky;
                if (shaky == null) continue;
                // Record i starts at i * Stride: slot 0 is the kind, slots 1 to 3 the position,
                // slots 4 to 7 the rotation x, y, z, w.
                int offset = i * Stride;
                if (hostBoard && shaky.Rested) continue;
                var position = new Vector3(data[offset + 1], data[offset + 2], data[offset + 3]);
                var rotation = new Quaternion(data[offset + 4], data[offset + 5],
                    data[offset + 6], data[offset + 7]);
                shaky.RestAt(position, rotation);
            }
        }
        /// <summary>
        /// Lists every started rock past the shaking stage, with data appended in step with keys so
        /// record i belongs to key i.
        /// </summary>
        public void GetSnapshot(List<int> keys, List<float> data)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                ShakyFall shaky = _entries[i].Shaky;
                if (shaky == null || !shaky.Started || shaky.IsShakingOnly) continue;
                keys.Add(i);
                AddPose(data, shaky, shaky.Rested);
            }
        }
    }
    /// <summary>
    /// Appends one Stride-long record in the layout OnState reads: kind, then world position, then
    /// rotation as x, y, z, w.
    /// </summary>
    static void AddPose(List<float> data, ShakyFall shaky, bool rested)
    {
        Transform t = shaky.transform;
        data.Add(rested ? KindRest : KindPose);
        data.Add(t.position.x);
        data.Add(t.position.y);
        data.Add(t.position.z);
        data.Add(t.rotation.x);
        data.Add(t.rotation.y);
        data.Add(t.rotation.z);
        data.Add(t.rotation.w);
    }

    /// <summary>
    /// One entry per converted object; after Convert sorts it, a list position equals the
    /// ShakyFall's Index and is the key used on the network.
    /// </summary>
    static readonly List<Entry> _entries = new();
    /// <summary>
    /// Seconds a climber has rested on each Alpine rock but has not yet reported:
    /// one small report covers all of them.
    /// </summary>
    static readonly Dictionary<int, float> _pendingStand = new();
    /// <summary>
    /// Seconds banked per rock index from all reports through AddStandTime; an index is removed
    /// once its rock is started.
    /// </summary>
    static readonly Dictionary<int, float> _totalStand = new();
    /// <summary>Standing the local character is doing now, for the camera shake.</summary>
    static readonly Dictionary<int, float> _localStand = new();
    /// <summary>
    /// The single channel instance handed to WorldSync by Register.
    /// </summary>
    static readonly ShakyChannel _channel = new ShakyChannel();

    /// <summary>
    /// How long each refreshed camera shake holds; it is a little longer than CameraShakeInterval,
    /// so refreshes overlap.
    /// </summary>
    const float CameraShakeHold = 0.15f;

    /// <summary>
    /// The per-frame driver. Order matters: reset on a map change first, revert while dormant,
    /// convert once ready, and only then mark and measure against the entries.
    /// </summary>
    public static void Tick()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map != _map)
        {
            _map = map;
            _converted = false;
            // All per-map lists are dropped together, so indexes from the previous map are never
            // applied to the new list.
            _entries.Clear();
            _pendingStand.Clear();
            _totalStand.Clear();
            _localStand.Clear();
        }
        if (_map == null) return;

        // The feature is dormant, and anything left from an earlier map is put back.
        if (!ModState.Active)
        {
            if (_converted) Revert();
            return;
        }

        // Conversion waits until a local character exists and RunParams.Ready is true.
        if (!_converted && Character.localCharacter != null && RunParams.Ready)
        {
            // Setting the flag before Convert means a Convert that throws is not retried every
            // frame.
            _converted = true;
            Convert(_map);
        }

        ShakeStoodOnRocks();
        MeasureStanding();
    }

    /// <summary>
    /// Probes the ground under every living character, and marks an untouched, not-yet-started rock
    /// as stood on; icicles are left to their own touch trigger.
    /// </summary>
    static void ShakeStoodOnRocks()
    {
        if (_entries.Count == 0) return;
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || character.data.dead) continue;
            if (!HazardGround.TryGetGroundUnder(character, GroundProbeDistance,
                out RaycastHit hit)) continue;
            if (!hit.collider.TryGetComponent(out ShakyFall shaky)) continue;
            if (shaky.TriggerOnTouch || shaky.Started) continue;
            shaky.MarkStoodOn();
        }
    }

    /// <summary>
    /// The Alpine rock this character is standing on, if it is one: grounded, and
    /// the collider right under the feet is a ShakyFall's.
    /// </summary>
    public static ShakyFall StandingOn(Character character)
    {
        // Null when the character is not grounded, no ground is found, or the ground carries no
        // ShakyFall.
        return character.data.isGrounded &&
            HazardGround.TryGetGroundUnder(character, GroundProbeDistance,
                out RaycastHit hit)
            ? hit.collider.GetComponent<ShakyFall>()
            : null;
    }
    /// <summary>
    /// Only the host, or a client outside a room, broadcasts a rested pose, as a single KindRest
    /// record keyed by the rock's index; nothing is sent while the mod is dormant.
    /// </summary>
    public static void OnRested(ShakyFall shaky)
    {
        if (!ModState.Active || (!PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)) return;
        var data = new List<float>();
        AddPose(data, shaky, true);
        DontTouchTheGround.Network.WorldSync.Broadcast(Channel, new[] { shaky.Index }, data.ToArray());
    }

    /// <summary>
    /// Banks the local player's standing per rock, drives the camera shake from it, and sends
    /// everything pending at most every ReportInterval.
    /// </summary>
    static void MeasureStanding()
    {
        Character local = Character.localCharacter;
        if (_entries.Count == 0 || local == null || !local.data.fullyConscious) return;
        ShakyFall standing = StandingOn(local);
        if (standing != null && !standing.TriggerOnTouch && !standing.Started)
        {
            // Frame time is added each frame, so standing half a second at any frame rate banks
            // about 0.5 s.
            _pendingStand[standing.Index] =
                    (_pendingStand.TryGetValue(standing.Index, out float seconds) ? seconds : 0f)
                    + Time.deltaTime;
            // The rest shakes the camera, quiet at first and harder the longer it lasts.
            float localSeconds = _localStand[standing.Index] =
                (_localStand.TryGetValue(standing.Index, out float s) ? s : 0f)
                + Time.deltaTime;
            // Progress is local standing over the configured stand seconds, floored at
            // CameraShakeInterval so a zero setting cannot divide by zero; with 4 s configured, 2
            // s standing gives progress 0.5.
            ShakeCamera(localSeconds / Mathf.Max(CameraShakeInterval,
                Plugin.AlpineShakyStandSeconds.Value));
        }
        // Pending seconds are still banked between reports and go out together on the next one.
        if (Time.time < _nextReport || _pendingStand.Count == 0) return;
        _nextReport = Time.time + ReportInterval;
        // Each rock's seconds go out as their own message, then the batch is cleared so no second
        // is reported twice.
        foreach (KeyValuePair<int, float> pair in _pendingStand)
        {
            DontTouchTheGroundNetwork.SendRockStandTime(pair.Key, pair.Value);
        }
        _pendingStand.Clear();
    }

    /// <summary>
    /// Counts the standing banked for a rock and starts it for everyone once its
    /// share is reached.
    /// </summary>
    public static void AddStandTime(int index, float seconds)
    {
        // Bad indexes, destroyed entries and started rocks are ignored, so late reports for a
        // falling rock add nothing.
        if (index < 0 || index >= _entries.Count) return;
        ShakyFall target = _entries[index].Shaky;
        if (target == null || target.Started) return;
        float total = (_totalStand.TryGetValue(index, out float banked) ? banked : 0f) + seconds;
        _totalStand[index] = total;
        // Example: with 3 s configured, reports of 1.5 s and 1.6 s bank 3.1 s, and the rock is
        // broadcast on the second report.
        if (total >= Plugin.AlpineShakyStandSeconds.Value)
        {
            _totalStand.Remove(index);
            DontTouchTheGroundNetwork.BroadcastShakyRock(index);
        }
    }

    /// <summary>
    /// Starts the rock at an index, ignoring indexes outside the list or entries whose ShakyFall is
    /// gone.
    /// </summary>
    public static void Shake(int index)
    {
        if (index >= 0 && index < _entries.Count && _entries[index].Shaky != null)
            _entries[index].Shaky.StartShake();
    }

    static void Convert(MapHandler map)
    {
        int rockCount = 0, icicleCount = 0, skipped = 0;
        // Fraction of eligible rocks to convert; at 1 or more every eligible rock is kept.
        float share = Plugin.AlpineShakyRockShare.Value;
        foreach (Transform root in HazardGround.GetBiomeRoots(map, Biome.BiomeType.Alpine))
        {
            // Icicles first, so the rock pass below skips them: they already carry
            // a ShakyFall.
            foreach (ShakyIcicleIce2 icicle in root.GetComponentsInChildren<ShakyIcicleIce2>(true))
            {
                if (TryAddIcicle(icicle.gameObject)) icicleCount++;
            }
            // Inactive children are included, so rocks are converted whether or not they are shown
            // yet.
            foreach (MeshCollider collider in root.GetComponentsInChildren<MeshCollider>(true))
            {
                GameObject go = collider.gameObject;
                if (collider.isTrigger || !go.CompareTag(RockTag)) continue;
                if (!HazardGround.IsGroundOrRock(collider)) continue;
                // Rocks with their own climbing or collision behaviour, rocks that are
                // already part of a moving body, and picked cold rocks are left alone.
                if (go.TryGetComponent(out CollisionModifier _) ||
                    go.TryGetComponent(out ClimbModifierSurface _) ||
                    go.GetComponentInParent<Rigidbody>() != null ||
                    go.TryGetComponent(out ShakyFall _) ||
                    AlpineColdRocks.IsPicked(go)) continue;
                // The hash is the same for the same key everywhere, so every client keeps the same
                // rocks; a share of 0.3 keeps keys hashing below 0.3, roughly 30 percent.
                if (share < 1f && Hash01(Key(go)) >= share) continue;
                // A rock counts as skipped when no drawn mesh could be found for it.
                if (TryAddRock(go, collider)) rockCount++;
                else skipped++;
            }
        }
        // Sorted by key, so every client numbers the rocks alike.
        _entries.Sort((a, b) =>
            string.CompareOrdinal(a.Key, b.Key));
        // Indexes are written after sorting, so ShakyFall.Index, the list position and the network
        // key agree.
        for (int i = 0; i < _entries.Count; i++) _entries[i].Shaky.Index = i;
        Plugin.Log.LogInfo($"[AlpineShaky] 触ると揺れて落ちる岩{rockCount}個、つらら{icicleCount}本にしました" +
            (skipped > 0 ? $" (見た目が別オブジェクトの岩{skipped}個は対象外)" : ""));
    }
    /// <summary>
    /// Records the rock's original state for Revert, finds the mesh to shake, then adds a kinematic
    /// Rigidbody and a ShakyFall; it returns false before adding anything when no mesh is found.
    /// </summary>
    static bool TryAddRock(GameObject go, MeshCollider collider)
    {
        var entry = new Entry
        {
            Collider = collider,
            WasConvex = collider.convex,
            Position = go.transform.position,
            Rotation = go.transform.rotation,
            Key = Key(go),
        };
        if (go.TryGetComponent(out MeshRenderer hostRenderer) &&
            go.TryGetComponent(out MeshFilter hostFilter) && hostRenderer.enabled)
        {
            // A rock drawn by its own renderer is shaken through a copy of its mesh
            // with every material the map set, while the original renderer is hidden.
            var copy = new GameObject("DontTouchTheGround_ShakeMesh");
            // Parenting with worldPositionStays false leaves the copy at the rock's own pose, so
            // it covers the hidden original exactly.
            copy.transform.SetParent(go.transform, false);
            copy.layer = go.layer;
            copy.AddComponent<MeshFilter>().sharedMesh = hostFilter.sharedMesh;
            copy.AddComponent<MeshRenderer>().sharedMaterials = hostRenderer.sharedMaterials;
            hostRenderer.enabled = false;
            entry.HiddenRenderer = hostRenderer;
            entry.ShakeCopy = copy;
            entry.Mesh = copy.transform;
        }
        else
        {
            // Otherwise the rock's look is a drawn child with no collider of its own.
            foreach (Transform child in go.transform)
            {
                // The look is the first direct child with a renderer somewhere below it and no
                // collider below it.
                if (child.GetComponentInChildren<Renderer>(true) == null) continue;
                if (child.GetComponentInChildren<Collider>(true) != null) continue;
                entry.Mesh = child;
                break;
            }
        }
        if (entry.Mesh == null) return false;
        // Kept so Revert can put a moved mesh child back in place.
        entry.MeshPosition = entry.Mesh.localPosition;
        entry.Rig = go.AddComponent<Rigidbody>();
        entry.Rig.mass = 1000f;
        entry.Rig.isKinematic = true;

        entry.Shaky = go.AddComponent<ShakyFall>();
        // The rock's mesh is pushed out along (0, 0, -3).
        entry.Shaky.Init(entry.Mesh, Vector3.back * RockPushOut);
        _entries.Add(entry);
        return true;
    }
    /// <summary>
    /// An icicle with a "Mesh" child and a collider of its own. Its "Box" hit box is
    /// disabled while it is a ShakyFall, and it falls as soon as it is touched.
    /// </summary>
    static bool TryAddIcicle(GameObject go)
    {
        Transform mesh = go.transform.Find(IcicleMeshName);
        // An icicle needs a Mesh child, some collider and no ShakyFall yet.
        if (mesh == null || go.GetComponent<ShakyFall>() != null ||
            go.GetComponent<Collider>() == null) return false;
        var entry = new Entry
        {
            Collider = go.GetComponent<MeshCollider>(),
            Position = go.transform.position,
            Rotation = go.transform.rotation,
            Mesh = mesh,
            MeshPosition = mesh.localPosition,
            Key = Key(go),
        };
        // The collider may not be a MeshCollider, leaving Collider null and WasConvex false.
        entry.WasConvex = entry.Collider != null && entry.Collider.convex;
        Transform box = go.transform.Find(IcicleBoxName);
        if (box != null && box.TryGetComponent(out BoxCollider boxCollider) && boxCollider.enabled)
        {
            boxCollider.enabled = false;
            entry.DisabledBox = boxCollider;
        }
        // An existing Rigidbody is reused, its settings kept for Revert; otherwise one is added.
        // Either way it becomes kinematic without gravity.
        entry.OwnRig = go.GetComponent<Rigidbody>();
        if (entry.OwnRig != null) (entry.WasKinematic, entry.UsedGravity) = (entry.OwnRig.isKinematic, entry.OwnRig.useGravity);
        entry.Rig = entry.OwnRig ??
            go.AddComponent<Rigidbody>();
        entry.Rig.isKinematic = true;
        entry.Rig.useGravity = false;

        entry.Shaky = go.AddComponent<ShakyFall>();
        // Icicles get no push-out offset.
        entry.Shaky.Init(mesh, Vector3.zero);
        // An icicle falls the moment someone touches it.
        entry.Shaky.TriggerOnTouch = true;
        _entries.Add(entry);
        return true;
    }
    /// <summary>
    /// Undoes every entry: removes the added components, restores the original pose, collider,
    /// renderer, mesh and hit box, then clears the list.
    /// </summary>
    static void Revert()
    {
        foreach (Entry entry in _entries)
        {
            if (entry.Shaky == null) continue;
            GameObject go = entry.Shaky.gameObject;
            Object.Destroy(entry.Shaky);
            // An icicle's own Rigidbody stays, with its settings back; an added one is removed.
            if (entry.OwnRig != null) (entry.OwnRig.isKinematic, entry.OwnRig.useGravity) = (entry.WasKinematic, entry.UsedGravity);
            else if (entry.Rig != null) Object.Destroy(entry.Rig);
            // The original world pose from conversion time is restored, whatever the fall did.
            go.transform.SetPositionAndRotation(entry.Position, entry.Rotation);
            if (entry.Collider != null)
            {
                entry.Collider.convex = entry.WasConvex;
                entry.Collider.enabled = true;
            }
            if (entry.HiddenRenderer != null) entry.HiddenRenderer.enabled = true;
            // A rock shaken through a copy only needs the copy gone; a child mesh is put back and
            // reactivated.
            if (entry.ShakeCopy != null) Object.Destroy(entry.ShakeCopy);
            else if (entry.Mesh != null)
            {
                entry.Mesh.localPosition = entry.MeshPosition;
                entry.Mesh.gameObject.SetActive(true);
            }
            if (entry.DisabledBox != null) entry.DisabledBox.enabled = true;
        }
        Plugin.Log.LogInfo($"[AlpineShaky] 元に戻しました: {_entries.Count}個");
        _entries.Clear();
        // Lets Tick convert this map again when the mod becomes active.
        _converted = false;
    }

    /// <summary>
    /// Example: "Rock" at (12.34, 5.06, -7.21) gives "Rock|123|51|-72", since each axis is scaled
    /// by ten and rounded.
    /// </summary>
    internal static string Key(GameObject go)
    {
        Vector3 position = go.transform.position;
        return $"{go.name}|{Mathf.RoundToInt(position.x * 10f)}|{Mathf.RoundToInt(position.y * 10f)}|{Mathf.RoundToInt(position.z * 10f)}";
    }
    /// <summary>
    /// A stable hash of the key, so every client picks the same Alpine rocks.
    /// </summary>
    internal static float Hash01(string key)
    {
        // Each character is mixed in by XOR and a multiply that wraps in unsigned arithmetic;
        // dividing by uint.MaxValue maps the result to 0 to 1.
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in key)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return hash / (float)uint.MaxValue;
        }
    }

    /// <summary>
    /// Holds everything Revert needs to restore one converted object, plus the key that fixes its
    /// index.
    /// </summary>
    sealed class Entry
    {
        public ShakyFall Shaky;
        public Rigidbody Rig;
        /// <summary>
        /// An icicle's own Rigidbody, reused rather than added, and its settings before
        /// conversion, restored by Revert.
        /// </summary>
        public Rigidbody OwnRig;
        public bool WasKinematic, UsedGravity;
        public MeshCollider Collider;
        /// <summary>
        /// The collider's convex setting before conversion, restored by Revert.
        /// </summary>
        public bool WasConvex;
        /// <summary>
        /// World pose at conversion time, restored by Revert.
        /// </summary>
        public Vector3 Position;
        public Quaternion Rotation;
        /// <summary>
        /// The rock's own renderer, hidden while the copy is shaken.
        /// </summary>
        public MeshRenderer HiddenRenderer;
        public GameObject ShakeCopy;
        /// <summary>
        /// The transform ShakyFall moves: the copy, a drawn child, or the icicle's Mesh.
        /// </summary>
        public Transform Mesh;
        public Vector3 MeshPosition;
        /// <summary>The icicle's hit box, disabled while it is a ShakyFall.</summary>
        public BoxCollider DisabledBox;
        /// <summary>
        /// Name and rounded position: the same on every client, so the sorted order
        /// numbers the entries alike.
        /// </summary>
        public string Key = "";
    }
}

/// <summary>
/// Sprinting too long on the Alpine's ground makes the local character slip: the
/// fall is broadcast, and every client knocks the character over and plays the
/// banana peel's slip sound.
/// </summary>
internal static class AlpineSlip
{
    /// <summary>How close the ground must be under the feet to count as running on it.</summary>
    const float GroundProbeDistance = 2.5f;
    /// <summary>How long after the last ground contact a sprinting jump still counts.</summary>
    const float AirGrace = 1f;
    /// <summary>
    /// Impulse strengths used by Slip for the feet, hip and head.
    /// </summary>
    const float FootForce = 200f;
    const float HipForce = 1500f;
    const float HeadForce = 300f;
    /// <summary>
    /// On a map change the Alpine ground is resolved again and the run timer reset.
    /// </summary>
    static MapHandler _map;
    /// <summary>
    /// Set on the first search, so a failed search is not repeated.
    /// </summary>
    static bool _searchedSound;
    static SFX_Instance[] _slipSounds;
    /// <summary>The Alpine's ground, resolved once per map.</summary>
    static SegmentGround _alpineGround = SegmentGround.For(null, (_, _) => false);
    /// <summary>
    /// Times one continuous sprint on Alpine ground and broadcasts a slip once it lasts the
    /// configured seconds; _runningSince of -1 means no run is being timed.
    /// </summary>
    public static void Tick()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map != _map)
        {
            _map = map;
            _alpineGround = SegmentGround.ForBiome(map, Biome.BiomeType.Alpine);
            _runningSince = -1f;
        }
        Character local = Character.localCharacter;
        // Any of these conditions ends the current run, so the timer restarts from zero next time.
        if (_map == null || !ModState.Active || local == null || _alpineGround.IsEmpty ||
            !local.data.fullyConscious || local.data.isClimbingAnything ||
            local.data.fallSeconds > 0f)
        {
            _runningSince = -1f;
            return;
        }
        // Holding the sprint key counts even before the sprint state is set.
        bool sprinting = local.data.isSprinting || local.input.sprintIsPressed;
        if (local.data.isGrounded)
        {
            if (!sprinting || !OnAlpineTerrain(local))
            {
                _runningSince = -1f;
                return;
            }
            _lastTerrainContact = Time.time;
            // The timer starts on the first grounded sprinting frame on Alpine terrain and keeps
            // that start until the run ends.
            if (_runningSince < 0f) _runningSince = Time.time;
        }
        else
        {
            // Airborne counts only within a blink of the contact, so a sprint off a
            // ledge does not ride the timer straight into the air.
            if (_runningSince < 0f || !sprinting ||
                Time.time - _lastTerrainContact > AirGrace)
            {
                _runningSince = -1f;
                return;
            }
        }
        // A slip only happens on the ground. Example: with 5 s configured and a run started at 10
        // s, the slip fires on the first grounded frame at or after 15 s.
        if (!local.data.isGrounded ||
            Time.time - _runningSince < Plugin.AlpineSlipRunSeconds.Value) return;
        // Resetting first means one slip per run; the next slip needs a fresh full run.
        _runningSince = -1f;
        Plugin.Log.LogInfo($"[AlpineSlip] 凍った地面を{Plugin.AlpineSlipRunSeconds.Value:F0}秒走ったので滑って転びました。");
        // The local character's view ID is the value Slip looks up on each client.
        DontTouchTheGroundNetwork.BroadcastSlip(local.refs.view.ViewID);
    }

    /// <summary>Grounded on terrain or a picked cold rock that belongs to the Alpine.</summary>
    static bool OnAlpineTerrain(Character character)
    {
        // The ground under the feet must be terrain or a picked cold rock, and it must belong to
        // the Alpine ground found for this map.
        return HazardGround.TryGetGroundUnder(character, GroundProbeDistance,
                out RaycastHit hit) &&
            (HazardGround.IsTerrainGround(hit.collider) ||
             AlpineColdRocks.IsPicked(hit.collider.gameObject)) &&
            _alpineGround.Contains(hit.collider.transform);
    }
    /// <summary>
    /// Time.time when the current run began.
    /// </summary>
    static float _runningSince = -1f;
    /// <summary>Feet last on the ground, for the airborne grace of a sprinting jump.</summary>
    static float _lastTerrainContact = -1f;
    /// <summary>
    /// Nothing happens if the view or its Character cannot be found. Only the owner sends the fall
    /// RPC, so the fall is sent once, but every client applies the impulses and sound.
    /// </summary>
    public static void Slip(int viewID)
    {
        PhotonView view = PhotonView.Find(viewID);
        Character character = view != null ? view.GetComponent<Character>() : null;
        if (character == null) return;
        if (character.IsLocal)
        {
            AlpineWeather.OnLocalSlip();
            // Fall time knocks the character over, the way a fall off a ledge does.
            character.refs.view.RPC("RPCA_Fall", RpcTarget.All,
                Plugin.AlpineSlipFallSeconds.Value, 0f);
        }
        // Every client flings the character's bodyparts from its look direction and
        // plays the banana peel's slip sound at the character.
        Vector3 forward = character.data.lookDirection_Flat;
        // Feet are kicked forward and up, the hip straight up, and the head backward, tipping the
        // body over.
        character.GetBodypartRig(BodypartType.Foot_L).AddForce(
            (forward + Vector3.up) * FootForce, ForceMode.Impulse);
        character.GetBodypartRig(BodypartType.Foot_R).AddForce(
            (forward + Vector3.up) * FootForce, ForceMode.Impulse);
        character.GetBodypartRig(BodypartType.Hip).AddForce(
            Vector3.up * HipForce, ForceMode.Impulse);
        character.GetBodypartRig(BodypartType.Head).AddForce(
            forward * -HeadForce, ForceMode.Impulse);
        foreach (SFX_Instance sound in SlipSounds())
        {
            if (sound != null) sound.Play(character.Center);
        }
    }

    /// <summary>
    /// The banana peel's slip sound, taken from the item database once, without
    /// spawning a banana peel.
    /// </summary>
    static SFX_Instance[] SlipSounds()
    {
        // The flag is set before searching, so even an unsuccessful search happens only once.
        if (!_searchedSound)
        {
            _searchedSound = true;
            foreach (Item item in SingletonAsset<ItemDatabase>.Instance.itemLookup.Values)
            {
                // The first item carrying a BananaPeel with at least one slip sound supplies the
                // sounds.
                if (item && item.TryGetComponent(out BananaPeel peel) &&
                    peel.slipSFX?.Length > 0) { _slipSounds = peel.slipSFX;
                    Plugin.Log.LogInfo($"[AlpineSlip] 滑る音: {item.name} の音 ({peel.slipSFX.Length}個)");
                    break; }
            }
            if (_slipSounds == null)
                Plugin.Log.LogWarning("[AlpineSlip] バナナの皮の滑る音が見つからないため、音なしで転びます。");
        }
        // An empty array keeps the caller's loop free of a null check when no sound was found.
        return _slipSounds ?? System.Array.Empty<SFX_Instance>();
    }
}
