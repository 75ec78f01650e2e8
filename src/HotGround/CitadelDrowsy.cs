/*
 * Adds drowsiness to the local player inside the ring between the citadel's central column and its
 * outer wall. The ring runs from a floor above the kiln campfire up to a ceiling below the summit.
 * Once per map, after the local character exists and the citadel segment is active, Build finds
 * the wall model, measures the ring's radii with raycasts and sets the vertical limits. It then
 * starts the mist, fog shell and gloom view with the same shape. Every 0.5 s the player's position
 * is tested against that shape and drowsiness is added, scaled up with height; map changes and
 * turning the mod off tear the visuals down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround
{
    /// <summary>
    /// Citadelでだけ使う、眠気がたまっていく空間。
    /// 中央の円柱と外壁(Gloom Temple/Temple_Model)の間に限り、
    /// キルン手前のキャンプファイヤーより上から頂上の手前までを対象にする。
    /// 標高が上がるほど眠気を強める。
    /// </summary>
    internal static class CitadelDrowsy
    {
        private const string OuterWallName = "Gloom Temple";

        // 内向きの面とみなすレイキャストのヒットの許容角。
        private const float FacingDot = 0.5f;
        // キルンの内側(中央の円柱)と外壁のように、対面しているだけの二つの
        // 内向き面を拾わないよう、外壁として認めるには最低これだけ離れている必要がある。
        private const float MinGap = 2.5f;
        /// <summary>
        /// 12 heights by 12 angles gives up to 144 rays for the radius measurement.
        /// </summary>
        private const int SampleHeights = 12;
        private const int SampleAngles = 12;
        private const float Interval = 0.5f;
        /// <summary>
        /// With the 0.5 s interval, effects play on every fourth application, once every 2 s.
        /// </summary>
        private const int EffectsEvery = 4;
        private const float OuterMargin = 1f;

        private static MapHandler _map;
        private static bool _built;
        private static bool _ready;
        private static Vector3 _axis;
        private static float _innerRadius;
        private static float _outerRadius;
        private static float _bottomY;
        private static float _goalY;
        private static float _nextTick;
        private static int _ticks;
        private static bool _wasInside;

        public static void Tick()
        {
            var map = Singleton<MapHandler>.Instance;
            if (map != _map)
            {
                _map = map;
                _built = false;
                _ready = false;
                _wasInside = false;
                CitadelMist.Remove();
                CitadelFogShell.Remove();
                CitadelGloomView.Stop();
            }
            if (_map == null || !ModState.Active)
            {
                if (_built)
                {
                    _built = false;
                    _ready = false;
                    CitadelMist.Remove();
                    CitadelFogShell.Remove();
                    CitadelGloomView.Stop();
                }
                return;
            }

            // Build runs only once per map even when it fails, so a missing wall logs one warning
            // instead of rescanning every frame.
            if (!_built)
            {
                if (Character.localCharacter == null || !CitadelActive(_map)) return;
                _built = true;
                _ready = Build(_map);
            }
            if (_ready)
            {
                CitadelGloomView.Tick();
                CitadelMist.Tick(_axis, _innerRadius, _outerRadius + OuterMargin, _bottomY, _goalY, HeightFactor);
            }

            if (_ready && Time.time >= _nextTick)
            {
                _nextTick = Time.time + Interval;
                ApplyToLocalCharacter();
            }
        }

        /// <summary>
        /// Segment 4 must exist, have a parent, be the Citadel biome and be active in the
        /// hierarchy.
        /// </summary>
        private static bool CitadelActive(MapHandler map)
        {
            const int StartPlateauIndex = 4;
            return StartPlateauIndex < map.segments.Length &&
                   map.segments[StartPlateauIndex].segmentParent != null &&
                   map.segments[StartPlateauIndex].biome == Biome.BiomeType.Citadel &&
                   map.segments[StartPlateauIndex].segmentParent.activeInHierarchy;
        }

        private static bool Build(MapHandler map)
        {
            // The wall is looked up as a sibling of the segment's parent object, then through its
            // Temple_Model child.
            var segmentParent = map.segments[(int)Segment.TheKiln].segmentParent.transform;
            var ruins = segmentParent.parent != null ? segmentParent.parent.Find(OuterWallName) : null;
            var model = ruins != null ? ruins.Find("Temple_Model") : null;
            if (model == null || !TryGetBounds(model, out var bounds))
            {
                Plugin.Log.LogWarning($"[CitadelDrowsy] 外壁({OuterWallName}/Temple_Model)が見つからないため、眠気の空間は作りません。");
                return false;
            }

            // 外壁の中心を軸にする。
            _axis = model.position;
            if (!MeasureRadii(bounds, model, out _innerRadius, out _outerRadius))
            {
                Plugin.Log.LogWarning("[CitadelDrowsy] 内側の円柱と外壁の間を測れなかったため、眠気の空間は作りません。");
                return false;
            }

            // キルン手前のキャンプファイヤーから設定した高さだけ上を下端にする。
            var campfire = KilnLava.FindCampfireBeforeKiln(map);
            // Without the campfire, the floor falls back to the bottom of the wall's collider
            // bounds, and the ceiling below likewise falls back to the top.
            _bottomY = campfire != null ? campfire.transform.position.y + Plugin.KilnSafeHeightAboveCampfire.Value : bounds.min.y;

            // 最後の進行ポイントから設定した深さだけ下を上端にする。
            var progress = Singleton<MountainProgressHandler>.Instance;
            var progressPoints = progress != null ? progress.progressPoints : null;
            _goalY = progressPoints != null && progressPoints.Length > 0 && progressPoints[progressPoints.Length - 1] != null
                ? progressPoints[progressPoints.Length - 1].transform.position.y - Plugin.CitadelSummitSafeDepth.Value
                : bounds.max.y;

            CitadelGloomView.Start(map, _axis, _innerRadius, _outerRadius + OuterMargin, _bottomY, _goalY);
            CitadelMist.Build(ruins);
            CitadelFogShell.Build(ruins, _axis, _innerRadius, _outerRadius, _bottomY, _goalY);
            Plugin.Log.LogInfo($"[CitadelDrowsy] 眠気の空間: 軸=({_axis.x:F1}, {_axis.z:F1}) から{_innerRadius:F1}～{_outerRadius + OuterMargin:F1}m, " +
                $"Y={_bottomY:F1}～{_goalY:F1} (頂上付近の手前で{Plugin.CitadelDrowsyMaxMultiplier.Value:F0}倍)");
            return true;
        }

        /// <summary>
        /// Tests the character's center. Its horizontal distance from the axis must exceed the
        /// inner radius and be at most the outer radius plus 1 m. Its height must be at or above
        /// the floor and below the ceiling.
        /// </summary>
        private static void ApplyToLocalCharacter()
        {
            var character = Character.localCharacter;
            if (character == null || character.data.dead)
            {
                // Clearing the flag on death makes the next entry log again.
                _wasInside = false;
                return;
            }

            var point = character.Center;
            var offset = new Vector2(point.x - _axis.x, point.z - _axis.z);
            var radial = offset.magnitude;
            var inside = point.y >= _bottomY && point.y < _goalY &&
                         radial > _innerRadius && radial <= _outerRadius + OuterMargin;

            if (inside != _wasInside)
            {
                _wasInside = inside;
                Plugin.Log.LogInfo($"[CitadelDrowsy] 眠気の空間に{(inside ? "入りました" : "出ました")} (Y={point.y:F1})");
            }
            if (!inside) return;

            var height = HeightFactor(point.y);
            // The height factor is clamped to 0..1. With floor 100, ceiling 300 and y 250 it is
            // 0.75, and a maximum multiplier of 4 then gives 1 + 3 × 0.75 = 3.25.
            var multiplier = Mathf.Lerp(1f, Plugin.CitadelDrowsyMaxMultiplier.Value, height);
            // Scales the per-second rate to one interval; at 0.01 per second and 3.25 times, this
            // adds 0.01625.
            var amount = Plugin.CitadelDrowsyPerSecond.Value * multiplier * Interval;
            _ticks++;
            // エフェクトは数回に一度だけ出す。
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, amount,
                false, _ticks % EffectsEvery == 0, true, false, false);
        }

        private static float HeightFactor(float y)
        {
            return Mathf.InverseLerp(_bottomY, _goalY, y);
        }

        /// <summary>
        /// 軸から外へ向けて高さと角度を変えながら光線を飛ばし、円柱(内側)と外壁(外側)の
        /// 内向き面の距離を集める。それぞれの中央値を内側と外側の半径にする。
        /// </summary>
        private static bool MeasureRadii(Bounds bounds, Transform model, out float inner, out float outer)
        {
            inner = -1;
            outer = -1;
            var mask = HelperFunctions.terrainMapMask;
            // 外壁として探す距離の上限は設定(CitadelOuterWallRadius)で決める。
            var maxRadius = Plugin.CitadelOuterWallRadius.Value;
            var innerDistances = new List<float>();
            var outerDistances = new List<float>();
            for (var h = 0; h < SampleHeights; h++)
            {
                // Samples sit at the middle of each slice, so no ray runs exactly at the bottom or
                // top of the bounds; angles are offset by half a step the same way.
                var y = Mathf.Lerp(bounds.min.y, bounds.max.y, (h + 0.5f) / SampleHeights);
                for (var a = 0; a < SampleAngles; a++)
                {
                    var angle = ((a + 0.5f) / SampleAngles) * Mathf.PI * 2f;
                    var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                    var origin = new Vector3(_axis.x, y, _axis.z);
                    if (TryFindGap(origin, direction, model, mask, maxRadius, out var innerFace, out var outerFace))
                    {
                        innerDistances.Add(innerFace);
                        outerDistances.Add(outerFace);
                    }
                }
            }
            if (innerDistances.Count == 0) return false;
            innerDistances.Sort();
            outerDistances.Sort();
            // Index Count/2 takes the median (the upper middle for even counts), so outlying
            // samples do not skew the radii.
            inner = innerDistances[innerDistances.Count / 2];
            outer = outerDistances[outerDistances.Count / 2];
            return true;
        }

        /// <summary>
        /// Along one ray, gives the distances from the axis to the column's outer face and to the
        /// wall's inner face, or false if no pair qualifies.
        /// </summary>
        private static bool TryFindGap(Vector3 origin, Vector3 direction, Transform model, int mask, float maxRadius, out float innerFace, out float outerFace)
        {
            innerFace = -1;
            outerFace = -1;

            // 中心から外へ光線を飛ばし、外壁モデルの内向き面だけを遠い順に調べる。
            var hits = new List<RaycastHit>();
            foreach (var hit in Physics.RaycastAll(origin, direction, maxRadius, mask, QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider.transform.IsChildOf(model)) continue;
                // A hit counts as inward-facing when its normal is within 60 degrees of pointing
                // back at the axis, a dot above 0.5.
                if (Vector3.Dot(hit.normal, -direction) <= FacingDot) continue;
                hits.Add(hit);
            }
            // Farthest faces are tried first, so the outermost qualifying wall surface along the
            // ray wins.
            hits.Sort((a, b) => b.distance.CompareTo(a.distance));
            foreach (var outer in hits)
            {
                // Starting 0.05 m in front of the face keeps the back ray from hitting the face it
                // starts on.
                var startPoint = outer.point - direction * 0.05f;
                if (Physics.Raycast(startPoint, -direction, out var inside, outer.distance, mask, QueryTriggerInteraction.Ignore))
                {
                    // The first surface met going back toward the axis must face outward, leave a
                    // gap of at least 2.5 m and lie more than 2.5 m from the axis. An outer face
                    // at 40 m with a back hit after 25 m gives an inner radius of 15 m; a back ray
                    // that meets nothing moves on to the next wall hit.
                    if (Vector3.Dot(inside.normal, direction) <= FacingDot) continue;
                    if (inside.distance < MinGap) continue;
                    if (outer.distance - inside.distance <= MinGap) continue;
                    innerFace = outer.distance - inside.distance;
                    outerFace = outer.distance;
                    return true;
                }
            }
            return false;
        }

        // 外壁モデルの当たり判定全体を囲む境界を求める。
        private static bool TryGetBounds(Transform root, out Bounds bounds)
        {
            // Triggers are skipped; false means the model has no solid collider, and Build then
            // gives up.
            bounds = default;
            var found = false;
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger) continue;
                if (found) bounds.Encapsulate(collider.bounds);
                else { bounds = collider.bounds; found = true; }
            }
            return found;
        }
    }
}
