/*
 * Adds eruptions on the master client only. It rediscovers EruptionSpawner objects every five
 * seconds, and for each spawner whose two child markers give a Z range containing a player, it
 * runs its own countdown. When the countdown expires, it sends an eruption RPC to all clients at a
 * random point around that spawner.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround;

// カルデラの噴火 (EruptionSpawner) を追加で起こす。
// スポナーごとのカウンタを倍率に応じて減らし、0を切ったら範囲内の無作為な位置で噴火させる。
internal static class CalderaEruptions
{
    private const float RangeX = 155f;
    private const float RangeZ = 140f;
    private const float RefreshInterval = 5f;

    private static EruptionSpawner[] _spawners = Array.Empty<EruptionSpawner>();
    /// <summary>
    /// Countdowns persist across frames per spawner and are cleared on a map change.
    /// </summary>
    private static readonly Dictionary<EruptionSpawner, float> _counters = new();
    private static MapHandler? _map;
    private static float _nextRefresh;
    private static int _extra;

    public static void Tick()
    {
        var map = Singleton<MapHandler>.Instance;
        if (!ReferenceEquals(map, _map))
        {
            _map = map;
            _spawners = Array.Empty<EruptionSpawner>();
            _counters.Clear();
            _nextRefresh = 0f;
            _extra = 0;
        }
        // Only the part above 1 is used: a multiplier of 3 drains counters at 2 per second, and 1
        // or less turns this off.
        var multiplier = Plugin.CalderaEruptionMultiplier.Value - 1f;
        if (_map == null || !ModState.Active || !PhotonNetwork.IsMasterClient || multiplier <= 0f) return;
        if (Time.time >= _nextRefresh)
        {
            _nextRefresh = Time.time + RefreshInterval;
            _spawners = UnityEngine.Object.FindObjectsByType<EruptionSpawner>(FindObjectsSortMode.None);
        }
        foreach (var spawner in _spawners)
        {
            if (spawner == null || spawner.transform.childCount < 2) continue;
            var rangeA = spawner.transform.GetChild(0);
            var rangeB = spawner.transform.GetChild(1);
            // The first two children give the Z bounds, and counters only run while a player is
            // between them.
            if (!HelperFunctions.AnyPlayerInZRange(rangeA.position.z, rangeB.position.z)) continue;
            // A new counter starts at a random value from -5 to 15, so a negative start erupts on
            // its first ticked frame. For example, 10 with a drain of 2 per second erupts after 5
            // seconds in range.
            float counter = _counters.TryGetValue(spawner, out var stored) ? stored : UnityEngine.Random.Range(-5f, 15f);
            counter -= Time.deltaTime * multiplier;
            if (counter < 0f)
            {
                counter = UnityEngine.Random.Range(-5f, 15f);
                var position = spawner.transform.position;
                position.x += UnityEngine.Random.Range(-RangeX, RangeX);
                position.z += UnityEngine.Random.Range(-RangeZ, RangeZ);
                spawner.GetComponent<PhotonView>().RPC("RPCA_SpawnEruption", RpcTarget.All, position);
                _extra++;
                // The first eruption and every 20th are logged.
                if (_extra == 1 || _extra % 20 == 0) Plugin.Log.LogInfo($"[CalderaEruptions] 追加の噴火: {_extra}回目 ({position})");
            }
            _counters[spawner] = counter;
        }
    }
}
