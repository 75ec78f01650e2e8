/*
 * Sets the morale boost radius of every campfire in the loaded scenes to the configured distance.
 * It rescans every 2 seconds, or at once when the setting changes. Each campfire's first-seen
 * radius is stored, so turning the mod off puts back exactly what was changed; the store is
 * cleared on a new map.
 */
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround
{
    // キャンプファイヤーの士気ブースト範囲を設定値へ変える。
    internal static class CampfireRange
    {
        private const float RefreshInterval = 2f;

        private static readonly Dictionary<Campfire, float> _original = new Dictionary<Campfire, float>();
        private static MapHandler _map;
        private static float _nextRefresh;
        private static float _applied = -1f;

        public static void Tick()
        {
            var map = Singleton<MapHandler>.Instance;
            if (map != _map)
            {
                _map = map;
                _original.Clear();
                _nextRefresh = 0f;
                _applied = -1f;
            }
            if (_map == null) return;

            // オフになったら、変えた焚き火だけ元の値へ戻す。
            if (!ModState.Active)
            {
                if (_original.Count > 0) Restore();
                return;
            }

            // The setting is in meters and is converted to game units; _applied starts at -1, so
            // the first pass always applies.
            var radius = Plugin.CampfireRangeMeters.Value / CharacterStats.unitsToMeters;
            // 設定値が変わった時は次の周回を待たずに直す。
            var changed = !Mathf.Approximately(radius, _applied);
            if (!changed && Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + RefreshInterval;
            _applied = radius;

            var count = 0;
            // FindObjectsOfTypeAll also returns inactive objects and assets, which is why the
            // scene check below is needed.
            foreach (var campfire in Resources.FindObjectsOfTypeAll<Campfire>())
            {
                if (campfire == null) continue;
                if (!campfire.gameObject.scene.IsValid()) continue; // アセット側は変えない
                // The baseline is captured only the first time a campfire is seen, so later passes
                // never record the mod's own radius as original.
                if (!_original.TryGetValue(campfire, out var baseline))
                {
                    baseline = campfire.moraleBoostRadius;
                    _original[campfire] = baseline;
                    changed = true; // 新しく見つかった焚き火があればログに出す
                }
                if (baseline <= 0f) continue; // 元々範囲のない焚き火は変えない
                campfire.moraleBoostRadius = radius;
                count++;
            }
            if (changed)
                Plugin.Log.LogInfo($"[CampfireRange] キャンプファイヤー{count}個の範囲を{Plugin.CampfireRangeMeters.Value:F0}m({radius:F2})にしました。");
        }

        private static void Restore()
        {
            foreach (var pair in _original)
            {
                if (pair.Key != null)
                    pair.Key.moraleBoostRadius = pair.Value;
            }
            _original.Clear();
            _applied = -1f;
        }
    }
}
