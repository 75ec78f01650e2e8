/*
 * For the first map segment that passes a predicate, collects root transforms whose subtrees count
 * as that segment's ground. It also collects excluded transforms inside those roots. The root is
 * the nearest Biome above the segment parent, or else the parent itself. The segment's campfire is
 * added as a root when it lies outside that root. Other segments' parents and campfires nested
 * under the root are excluded. Contains checks exclusions before roots. With a null map or no
 * match, the result is empty and Contains always returns false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DontTouchTheGround.HotGround
{
    // マップの1区間に属する足場を、区間の親から辿って集めます。
    // 同じ親の下にある他の区間の親とキャンプファイアは除きます。
    internal sealed class SegmentGround
    {
        /// <summary>
        /// Transforms whose whole subtree counts as ground.
        /// </summary>
        private readonly List<Transform> _roots = new List<Transform>();
        /// <summary>
        /// Subtrees inside the roots that do not count. They are checked before the roots.
        /// </summary>
        private readonly List<Transform> _excluded = new List<Transform>();

        /// <summary>
        /// Stays -1 when no segment matched.
        /// </summary>
        public int SegmentIndex { get; private set; } = -1;
        public bool IsEmpty => _roots.Count == 0;

        public static SegmentGround For(MapHandler map, System.Func<int, MapHandler.MapSegment, bool> match)
        {
            var ground = new SegmentGround();
            if (map == null)
            {
                return ground;
            }
            // Only the first segment that has a parent and passes match is used. Later matches are
            // ignored.
            for (int i = 0; i < map.segments.Length; i++)
            {
                MapHandler.MapSegment segment = map.segments[i];
                if (segment.segmentParent == null || !match(i, segment))
                {
                    continue;
                }
                ground.Build(map, i);
                break;
            }
            return ground;
        }

        // 区間4は対象にしません。
        public static SegmentGround ForBiome(MapHandler map, Biome.BiomeType biome)
        {
            return For(map, (i, segment) => segment.biome == biome && i != (int)Segment.TheKiln);
        }

        private void Build(MapHandler map, int index)
        {
            SegmentIndex = index;
            MapHandler.MapSegment segment = map.segments[index];
            Transform root = segment.segmentParent.transform;
            // Searches inactive objects too. Widening the root to the Biome counts all ground
            // under that Biome, not only the segment parent's children.
            Biome biome = root.GetComponentInParent<Biome>(true);
            Transform land = biome != null ? biome.transform : root;
            _roots.Add(land);
            if (segment.segmentCampfire != null && !segment.segmentCampfire.transform.IsChildOf(land))
            {
                _roots.Add(segment.segmentCampfire.transform);
            }
            for (int i = 0; i < map.segments.Length; i++)
            {
                MapHandler.MapSegment other = map.segments[i];
                if (i == index)
                {
                    continue;
                }
                // Only segments nested under this root need excluding, since others are already
                // outside the roots. The root itself is never excluded, because that would make
                // Contains reject everything.
                if (other.segmentParent != null && other.segmentParent.transform != land &&
                    other.segmentParent.transform.IsChildOf(land))
                {
                    _excluded.Add(other.segmentParent.transform);
                    // 区間4の親と並ぶ Gloom Temple も除きます。
                    if (i == (int)Segment.TheKiln && other.segmentParent.transform.parent != null)
                    {
                        Transform temple = other.segmentParent.transform.parent.Find("Gloom Temple");
                        if (temple != null)
                        {
                            _excluded.Add(temple);
                        }
                    }
                }
                if (other.segmentCampfire != null && other.segmentCampfire.transform != land &&
                    other.segmentCampfire.transform.IsChildOf(land))
                {
                    _excluded.Add(other.segmentCampfire.transform);
                }
            }
        }

        /// <summary>
        /// Exclusions win. A transform under both an excluded subtree and a root returns false.
        /// IsChildOf is also true for the transform itself.
        /// </summary>
        public bool Contains(Transform t)
        {
            foreach (Transform ex in _excluded)
            {
                if (ex != null && t.IsChildOf(ex))
                {
                    return false;
                }
            }
            foreach (Transform root in _roots)
            {
                if (root != null && t.IsChildOf(root))
                {
                    return true;
                }
            }
            return false;
        }

        public string Describe()
        {
            if (IsEmpty)
            {
                return "なし";
            }
            var names = new List<string>();
            foreach (Transform root in _roots)
            {
                names.Add(HazardGround.GetPath(root));
            }
            string result = string.Join(", ", names);
            if (_excluded.Count > 0)
            {
                var ex = new List<string>();
                foreach (Transform e in _excluded)
                {
                    ex.Add(HazardGround.GetPath(e));
                }
                result += $" (除く: {string.Join(", ", ex)})";
            }
            return result;
        }
    }
}
