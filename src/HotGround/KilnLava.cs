/*
 * Speeds up the Kiln segment's rising lava or fog and, on the master client, keeps it from
 * starting until every living character is high enough above the Caldera campfire. Tick is the
 * per-frame entry point. It resets per-map caches when the MapHandler instance changes and works
 * out the Kiln segment's biome. For each matching LavaRising it rescales travelTime through
 * ApplySpeed and, when hosting, calls TryStart. Original travel times are cached per lava, so
 * switching the mod off restores them. Once everyone has reached the height, the started state
 * goes to the other clients by RPC.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround;

/// <summary>
/// KilnのLavaRising (マグマと Citadel の霧) の上昇を、Mod有効時に速めます。
/// さらに、キャンプファイヤーより上に全員が来るまでは上昇が始まらないようにします (hostが判定し、RPCで他クライアントへ配る)。
/// </summary>
internal static class KilnLava
{
    /// <summary>travelTime(=移動の全行程秒数)を半分にして、倍の速さで上昇させます。</summary>
    private const float SpeedMultiplier = 2f;
    /// <summary>Kilnに入ったら、キャンプファイヤーからこれだけ上(ワールド高さYで比較)に全員が来るまで上昇を止めます。</summary>
    private const float StartHeightAboveCampfire = 10f;
    /// <summary>Citadelの霧の場合に全員が来るまで待つ、キャンプファイヤーからの高さ。</summary>
    private const float CitadelStartHeightAboveCampfire = 25f;
    /// <summary>
    /// Seconds between the "waiting" status lines that TryStart logs.
    /// </summary>
    private const float StatusLogInterval = 10f;

    /// <summary>
    /// MapHandler seen on the previous Tick; a different instance means a new map.
    /// </summary>
    private static MapHandler _map;
    private static bool _loggedLavas;
    private static bool _loggedMissingCampfire;
    private static float _nextStatusLog;
    /// <summary>
    /// Biome of the Kiln segment on the current map, or null when there is no map or no such
    /// segment; IsKilnLava reads it, so it returns false until Tick has set it.
    /// </summary>
    private static Biome.BiomeType? _kilnBiome;

    /// <summary>このLavaRisingがKilnで上昇する対象か。requiredSegment と、Kiln区間のBiome・LavaRisingのタイプで判定します。</summary>
    public static bool IsKilnLava(LavaRising lava)
    {
        if (lava.requiredSegment != Segment.TheKiln)
        {
            return false;
        }

        var biome = _kilnBiome;
        // Only two pairings match: a Kiln biome with a Water-type field, or a Tower biome with a
        // Citadel-type field; a null biome never matches.
        return biome == Biome.BiomeType.Kiln && lava.risingFieldType == LavaRising.RisingFieldType.Water
            || biome == Biome.BiomeType.Tower && lava.risingFieldType == LavaRising.RisingFieldType.Citadel;
    }

    /// <summary>対象のLavaRisingの travelTime を書き換え、hostなら上昇の開始条件を確認します。</summary>
    public static void Tick()
    {
        var map = Singleton<MapHandler>.Instance;
        // Any change of instance, including to or from null, clears the cached originals and the
        // one-shot log flags so the new map's lavas get their own baseline.
        if (map != _map)
        {
            _map = map;
            _originalTravelTimes.Clear();
            _loggedLavas = false;
            _loggedMissingCampfire = false;
        }

        if (map == null)
        {
            _kilnBiome = null;
            return;
        }

        // The enum value is used as an array index, so it is bounds-checked first.
        _kilnBiome = (int)Segment.TheKiln < map.segments.Length ? map.segments[(int)Segment.TheKiln].biome : null;
        LogLavasOnce();

        foreach (var lava in LavaRising.ALL_LAVA)
        {
            if (lava == null || !IsKilnLava(lava))
            {
                continue;
            }

            // Runs even when the mod is inactive, so travelTime is set back to the cached
            // original.
            ApplySpeed(lava, ModState.Active);

            // Only the master client decides the start; other clients receive it through the RPC
            // in TryStart.
            if (ModState.Active && PhotonNetwork.IsMasterClient)
            {
                TryStart(lava);
            }
        }
    }

    private static void ApplySpeed(LavaRising lava, bool enabled)
    {
        // The travelTime seen the first time becomes the original, and later calls reuse it, so
        // halving never compounds: 300 becomes 150, and on the next frame 150 already matches the
        // target and the method returns.
        if (!_originalTravelTimes.TryGetValue(lava, out var original))
        {
            original = lava.travelTime;
            _originalTravelTimes[lava] = original;
        }

        var target = enabled ? original / SpeedMultiplier : original;
        // A non-positive travelTime is skipped, which also keeps the ratio below from dividing by
        // zero.
        if (Mathf.Approximately(lava.travelTime, target) || lava.travelTime <= 0f)
        {
            return;
        }

        // 経過時間を比例スケールして、今の上昇位置を保つ。
        lava.timeTraveled *= target / lava.travelTime;
        // Example: with travelTime 300 and timeTraveled 60, going to 150 scales timeTraveled to
        // 30, keeping the 20% already travelled.
        lava.travelTime = target;
        Plugin.Log.LogInfo($"[KilnLava] {Name(lava)}の上昇時間: {original:F0}秒 → {target:F0}秒");
    }

    /// <summary>キャンプファイヤーより StartHeight 上に全員が来たら上昇を始める (host のみ)。
    /// 開始した状態はRPCで他クライアントへ配る。</summary>
    private static void TryStart(LavaRising lava)
    {
        // Nothing happens once the lava has started, while its component is disabled, or while the
        // current segment is not the Kiln.
        if (lava.started || !lava.enabled || _map.GetCurrentSegment() != Segment.TheKiln)
        {
            return;
        }

        var campfire = FindCampfireBeforeKiln(_map);
        if (campfire == null)
        {
            if (!_loggedMissingCampfire)
            {
                // The flag is reset in Tick on a map change, so this warning appears once per map.
                _loggedMissingCampfire = true;
                Plugin.Log.LogWarning($"[KilnLava] Kiln(Citadel)手前のキャンプファイヤーが見つからないため、{Name(lava)}を開始できません。");
            }

            return;
        }

        var requiredHeight = StartHeight(lava);
        // Example: a campfire at Y=400 gives requiredY 425 for the Citadel fog and 410 for the
        // lava.
        var requiredY = campfire.transform.position.y + requiredHeight;
        var total = 0;
        var reached = 0;
        var lowestY = float.MaxValue;
        foreach (var character in Character.AllCharacters)
        {
            // Dead characters are left out of the count, so they never hold the start back;
            // lowestY is only used in the log.
            if (character == null || character.data.dead)
            {
                continue;
            }

            total++;
            var y = character.Center.y;
            if (y < lowestY)
            {
                lowestY = y;
            }

            if (y >= requiredY)
            {
                reached++;
            }
        }

        if (Time.time >= _nextStatusLog)
        {
            _nextStatusLog = Time.time + StatusLogInterval;
            Plugin.Log.LogInfo(
                $"[KilnLava] 開始待ち: キャンプファイヤー+{requiredHeight:F0}m (Y={requiredY:F1}) より上 {reached}/{total}人, 一番低い人 Y={lowestY:F1}");
        }

        // 生きている参加者全員が requiredY 以上に来るまでは開始しない。
        if (total == 0 || reached < total)
        {
            // With no living characters total is 0, so the lava does not start.
            return;
        }

        // 1) 開始フラグを立てる
        lava.started = true;
        // secondsWaitedToStart is set 0.01 past initialWaitTime, and this same value is sent in
        // the RPC below.
        lava.secondsWaitedToStart = lava.initialWaitTime + 0.01f;

        // 2) 同じ状態をRPCで他のクライアントへ配る
        lava.photonView.RPC("RPC_SyncLava", RpcTarget.Others, lava.started, lava.ended, lava.timeTraveled, lava.secondsWaitedToStart);

        Plugin.Log.LogInfo($"[KilnLava] 全員({total}人)がキャンプファイヤーより{requiredHeight:F0}m以上上に来たので、{Name(lava)}の上昇を開始しました。");
    }

    /// <summary>
    /// 25 for the Citadel fog, 10 for anything else.
    /// </summary>
    private static float StartHeight(LavaRising lava) =>
        lava.risingFieldType == LavaRising.RisingFieldType.Citadel
            ? CitadelStartHeightAboveCampfire
            : StartHeightAboveCampfire;

    private static string Name(LavaRising lava) =>
        lava.risingFieldType == LavaRising.RisingFieldType.Citadel ? "Citadelの霧" : "マグマ";

    /// <summary>Kilnより手前の区間(Caldera)のキャンプファイヤー。</summary>
    internal static Campfire FindCampfireBeforeKiln(MapHandler map)
    {
        // The Caldera segment's index is used; null is returned when the map has fewer segments or
        // the segment has no campfire object, and inactive children are searched too.
        const int calderaIndex = (int)Segment.Caldera;
        if (calderaIndex >= map.segments.Length)
        {
            return null;
        }

        var go = map.segments[calderaIndex].segmentCampfire;
        return go != null ? go.GetComponentInChildren<Campfire>(true) : null;
    }

    private static void LogLavasOnce()
    {
        // Waits until a local character exists, then logs once per map because Tick resets
        // _loggedLavas.
        if (_loggedLavas || Character.localCharacter == null)
        {
            return;
        }

        _loggedLavas = true;
        // Explains why nothing will change when the Kiln slot holds neither a Kiln nor a Tower
        // biome.
        if (_kilnBiome is not Biome.BiomeType.Kiln and not Biome.BiomeType.Tower)
        {
            Plugin.Log.LogInfo(
                $"[KilnLava] このマップのKilnの位置は{_kilnBiome?.ToString() ?? "なし"}なので、上昇するマグマ・霧は変えません。");
        }

        foreach (var lava in LavaRising.ALL_LAVA)
        {
            if (lava != null)
            {
                Plugin.Log.LogInfo(
                    $"[KilnLava] LavaRising: {HazardGround.GetPath(lava.transform)} type={lava.risingFieldType} segment={lava.requiredSegment} " +
                    $"travelTime={lava.travelTime:F0} initialWait={lava.initialWaitTime:F0} Kilnのマグマ={IsKilnLava(lava)}");
            }
        }
    }

    /// <summary>LavaRisingごとの、書き換える前の元の travelTime。</summary>
    private static readonly Dictionary<LavaRising, float> _originalTravelTimes = new();
}
