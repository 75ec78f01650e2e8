/*
 * Pushes the local player downward while they stand inside an active rain zone. FixedTick runs
 * every physics step. Every RefreshInterval seconds it re-finds the rain zones and re-reads the
 * Roots wind force and radius, then picks the first active zone the player is inside. It scales
 * the force by the setting, the zone's player factor and a ramp-up, and Push applies it as
 * impulses spread over the ragdoll parts. Changes between raining and not raining are logged once
 * each.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround;

/// <summary>
///     雨の箱(WindChillZone)に入っている間、Rootsの風の強さで身体を下に押す。
///     強さは設定の倍率で変えられる。
/// </summary>
internal static class TropicsRain
{
    private const float DefaultWindForce = 15f;

    private const float RefreshInterval = 5f;
    private const float RampSeconds = 2f;

    private static WindChillZone[] _rainZones = Array.Empty<WindChillZone>();
    private static float _nextRefresh;
    /// <summary>
    /// These defaults are used until a RootsWind instance is found. If it later disappears, the
    /// last values read are kept.
    /// </summary>
    private static float _rootsWindForce = DefaultWindForce;
    private static float _rootsForceRadius = 2f;
    private static bool _loggedRoots;
    private static bool _wasRaining;

    public static void FixedTick()
    {
        var c = Character.localCharacter;
        if (!ModState.Active || c == null || c.data.dead)
            return;

        // _nextRefresh starts at 0, so the first active tick refreshes straight away.
        if (Time.time >= _nextRefresh)
            Refresh();

        var mul = Plugin.TropicsRainForceMultiplier.Value;

        // 入っている雨の箱のうち、動いているものをひとつ選ぶ
        WindChillZone? rain = null;
        foreach (var zone in _rainZones)
            if (zone != null && zone.isActiveAndEnabled && zone.windActive && zone.localCharacterInsideBounds)
            {
                rain = zone;
                break;
            }

        // 雨が当たり始めた・当たらなくなったときに言う
        var raining = rain != null && rain.windPlayerFactor > 0f;
        if (raining != _wasRaining)
        {
            _wasRaining = raining;
            Plugin.Log.LogInfo(raining
                ? $"[TropicsRain] 雨に打たれ始めました(下向きの力 {_rootsWindForce * mul:F1})"
                : "[TropicsRain] 雨が当たらなくなりました。");
        }

        // 倍率が0以下、または登っている間は押さない
        if (!raining || mul <= 0f || c.data.currentClimbHandle != null)
            return;
        // 水中で息が詰まっている間も押さない
        if (c.refs.afflictions.HasAfflictionType(Peak.Afflictions.Affliction.AfflictionType.SuffocatingInWater, out _))
            return;

        // 下向きの力 × 倍率 × 箱の強さ。箱が動き始めてから RampSeconds かけて強くなる
        var force = _rootsWindForce * mul * rain.windPlayerFactor * Mathf.Clamp01(rain.hasBeenActiveFor / RampSeconds);
        // 倒れている間は箱の倍率で弱める
        if (c.data.fallSeconds >= 0.01f)
            force *= rain.ragdolledWindForceMult;

        Push(c, Vector3.down * force, _rootsForceRadius);
    }

    /// <summary>
    ///     身体の各部位に、中心からの距離で弱めた力を、部位の重心と身体の中心の中点に加える
    /// </summary>
    private static void Push(Character character, Vector3 force, float radius)
    {
        var center = character.Center;
        foreach (var bodypart in character.refs.ragdoll.partList)
        {
            var rig = bodypart.Rig;
            var distance = Vector3.Distance(rig.worldCenterOfMass, center);
            // Falls from 1 at or inside 10% of the radius to 0 at the radius. With radius 2:
            // distance 0.2 gives 1, 1.1 gives 0.5, and 2 or more gives 0.
            var factor = Mathf.InverseLerp(radius, radius * 0.1f, distance);
            // Applied as an impulse on every physics step while raining.
            rig.AddForceAtPosition(force * factor, Vector3.Lerp(center, rig.worldCenterOfMass, 0.5f), ForceMode.Impulse);
        }
    }

    /// <summary>
    ///     雨の箱を探し直し、Rootsの風の強さと半径を読み直す
    /// </summary>
    private static void Refresh()
    {
        _nextRefresh = Time.time + RefreshInterval;

        var rain = new List<WindChillZone>();
        // A zone counts as rain only if one of its children, active or not, has a StormVisual of
        // type Phantom.
        foreach (var zone in UnityEngine.Object.FindObjectsByType<WindChillZone>(FindObjectsSortMode.None))
        {
            foreach (var visual in zone.GetComponentsInChildren<StormVisual>(true))
            {
                if (visual.stormType != StormVisual.StormType.Phantom) continue;
                rain.Add(zone);
                break;
            }
        }
        _rainZones = rain.ToArray();

        var roots = RootsWind.instance != null ? RootsWind.instance.windZone : null;
        if (roots != null)
        {
            _rootsWindForce = roots.windForce;
            _rootsForceRadius = roots.forceRadius;

            if (!_loggedRoots)
            {
                _loggedRoots = true;
                Plugin.Log.LogInfo($"[TropicsRain] Rootsの風の強さ: {_rootsWindForce} (半径{_rootsForceRadius})");
            }
        }
    }

}
