/*
 * Picks a seed-based share of Alpine rocks: a rock tagged Stone1 is picked when the hash of the
 * run seed and its key falls below the share.
 */
using UnityEngine;

namespace DontTouchTheGround.HotGround;

/// <summary>
/// Alpineの岩から、ランのシードに基づいて一定の割合を選びます。
/// </summary>
internal static class AlpineColdRocks
{
    private const string RockTag = "Stone1";

    public static bool IsPicked(GameObject go) =>
        RunParams.Ready && RunParams.AlpineColdRockShare > 0f && go.CompareTag(RockTag) &&
        AlpineShaky.Hash01($"{RunParams.Seed}|cold|{AlpineShaky.Key(go)}") < RunParams.AlpineColdRockShare;
}
