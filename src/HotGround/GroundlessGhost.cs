/*
 * Keeps a registry of ghost colliders and makes the solid colliders of scanned physics bodies
 * ignore collisions with them. Add registers a ghost, and Tick, throttled to once per second,
 * pairs newly found colliders with every ghost. Tick also re-pairs colliders and ghosts that came
 * back on after being disabled or inactive. Clear restores collisions for every tracked pair and
 * resets all state. RecastWithoutGhosts repeats a cast and returns the nearest hit that is not a
 * ghost. Add also pairs a new ghost with the colliders that earlier ticks already track.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DontTouchTheGround.HotGround;

internal static class GroundlessGhost
{
    /// <summary>
    /// The set and the list always hold the same ghosts: the set answers lookups and the list gives
    /// a stable order to iterate.
    /// </summary>
    private static readonly HashSet<Collider> _ghosts = new HashSet<Collider>();
    private static readonly List<Collider> _ghostList = new List<Collider>();
    /// <summary>
    /// The last on-state seen for each ghost, so Tick can spot a change from off to on.
    /// </summary>
    private static readonly Dictionary<Collider, bool> _ghostOn = new Dictionary<Collider, bool>();
    /// <summary>
    /// Every paired prop collider with its last on-state; these are the keys Clear and the ghost
    /// re-pairing loop walk.
    /// </summary>
    private static readonly Dictionary<Collider, bool> _tracked = new Dictionary<Collider, bool>();
    /// <summary>
    /// Each body is scanned once, so later ticks only look at bodies that have not been seen
    /// before.
    /// </summary>
    private static readonly HashSet<Rigidbody> _seenBodies = new HashSet<Rigidbody>();
    private const float RefreshInterval = 1f;

    private static float _nextRefresh;

    public static int PlayerQuery;

    public static bool Any => _ghostList.Count > 0;

    public static bool IsGhost(Collider collider) => collider != null && _ghosts.Contains(collider);

    public static void Add(Collider collider)
    {
        if (_ghosts.Add(collider))
        {
            _ghostList.Add(collider);
            // The on-state is recorded at registration, so Tick reacts only to later transitions.
            _ghostOn[collider] = IsOn(collider);
            // Colliders that earlier ticks already track are paired with the new ghost at once.
            foreach (var prop in _tracked.Keys)
            {
                if (prop != null) Physics.IgnoreCollision(prop, collider, true);
            }
        }
    }

    public static void Clear()
    {
        // Collisions are restored before the maps are emptied, since afterwards nothing records
        // which pairs were ignored.
        foreach (var entry in _tracked)
        {
            if (entry.Key == null) continue;
            foreach (var ghost in _ghostList)
            {
                if (ghost != null) Physics.IgnoreCollision(entry.Key, ghost, false);
            }
        }
        _ghosts.Clear();
        _ghostList.Clear();
        _ghostOn.Clear();
        _tracked.Clear();
        _seenBodies.Clear();
    }

    public static bool KeepsGround(Character character)
    {
        return character != null && (character.isZombie || character.isBot);
    }

    public static void Tick()
    {
        if (_ghostList.Count == 0) return;
        if (Time.time < _nextRefresh) return;
        // Example: a Tick at time 10.3 sets the next refresh to 11.3, and calls before then return
        // at once.
        _nextRefresh = Time.time + RefreshInterval;

        var newColliders = new List<Collider>();
        foreach (var body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
        {
            if (body == null || !_seenBodies.Add(body)) continue;
            if (body.GetComponentInParent<Mob>() != null) continue;
            if (KeepsGround(body.GetComponentInParent<Character>())) continue;
            if (body.name.StartsWith("DontTouchTheGround_")) continue;

            foreach (var collider in body.GetComponentsInChildren<Collider>(true))
            {
                // Only colliders driven by this exact body are taken, so colliders of a nested
                // body are handled when that body is scanned.
                if (collider.attachedRigidbody != body || collider.isTrigger) continue;
                if (_tracked.ContainsKey(collider)) continue;
                _tracked[collider] = IsOn(collider);
                newColliders.Add(collider);
            }
        }

        var ghostsBackOn = new List<Collider>();
        foreach (var ghost in _ghostList)
        {
            if (ghost == null) continue;
            var on = IsOn(ghost);
            // A ghost that changed from off to on is re-paired with every tracked collider at the
            // end of Tick.
            if (on && !_ghostOn[ghost]) ghostsBackOn.Add(ghost);
            _ghostOn[ghost] = on;
        }

        var appeared = new List<Collider>();
        var gone = new List<Collider>();
        // The loop walks a copy of the keys because the loop writes on-states back into the map.
        foreach (var entry in new List<Collider>(_tracked.Keys))
        {
            // Destroyed Unity colliders compare equal to null, and their entries are dropped after
            // the loop.
            if (entry == null)
            {
                gone.Add(entry);
                continue;
            }

            var on = IsOn(entry);
            // New colliders are skipped here because they are paired with every ghost just below.
            if (on && !_tracked[entry] && !newColliders.Contains(entry)) appeared.Add(entry);
            _tracked[entry] = on;
        }

        foreach (var removed in gone) _tracked.Remove(removed);

        foreach (var collider in newColliders) PairWithAllGhosts(collider);
        foreach (var collider in appeared) PairWithAllGhosts(collider);
        foreach (var collider in ghostsBackOn)
        {
            foreach (var prop in _tracked.Keys)
            {
                if (prop != null) Physics.IgnoreCollision(prop, collider, true);
            }
        }
    }

    private static void PairWithAllGhosts(Collider collider)
    {
        foreach (var ghost in _ghostList)
        {
            if (ghost != null) Physics.IgnoreCollision(collider, ghost, true);
        }
    }

    private static bool IsOn(Collider collider) =>
        collider.enabled && collider.gameObject.activeInHierarchy;

    public static RaycastHit RecastWithoutGhosts(Ray ray, float distance, int mask,
        float radius, QueryTriggerInteraction triggers)
    {
        var hits = radius > 0f
            ? Physics.SphereCastAll(ray, radius, distance, mask, triggers)
            : Physics.RaycastAll(ray, distance, mask, triggers);

        var best = new RaycastHit();
        var bestDistance = float.MaxValue;
        foreach (var hit in hits)
        {
            // Hits at zero distance are skipped, and if no hit qualifies the default RaycastHit
            // with no collider is returned.
            if (hit.distance <= 0f || hit.distance >= bestDistance || IsGhost(hit.collider)) continue;
            bestDistance = hit.distance;
            best = hit;
        }

        return best;
    }

}
