/*
 * Holds two per-frame hooks. NadirVines adds petrification to the local character while it climbs
 * a vine carrying the marker, at most once per 0.75 seconds and only when the Camping run setting
 * is nonzero. RenderProbe runs when the debug key is pressed: it logs the collider hit by a ray
 * along the camera's forward direction, then up to eight of the nearest enabled mesh renderers
 * under the current roots whose bounds that ray crosses. Both need calling every frame, because
 * the key check only sees presses from the current frame.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DontTouchTheGround.HotGround;

/// <summary>
/// Empty component that marks a vine; only its presence on the held vine is checked.
/// </summary>
internal sealed class PetrifyVineMarker : MonoBehaviour { }

internal static class NadirVines
{
    private const float HoldInterval = 0.75f;
    private static float _next;

    public static void Tick()
    {
        Character c = Character.localCharacter;
        if (!ModState.Active || c == null || c.data.dead || !c.data.isVineClimbing ||
            c.data.heldVine == null || !c.data.heldVine.TryGetComponent(out PetrifyVineMarker _)) return;
        // _next starts at 0, so the first hold petrifies at once: a touch at time 10 schedules the
        // next one at 10.75.
        if (Time.time < _next) return;
        _next = Time.time + HoldInterval;
        // The timer has already advanced, so it keeps running while the setting is zero and no
        // petrify is added.
        if (RunSettings.GetValue(RunSettings.SETTINGTYPE.Camping, false) != 0)
            c.refs.afflictions.AddPetrify(Plugin.KilnPetrifyPerTouch.Value);
    }
}

internal static class RenderProbe
{
    private const float MaxDistance = 150f;
    private const int MaxEntries = 8;

    public static void Tick()
    {
        Keyboard keyboard = Keyboard.current;
        if (!Plugin.DebugToolsActive || keyboard == null || Plugin.ProbeKey.Value == Key.None ||
            !keyboard[Plugin.ProbeKey.Value].wasPressedThisFrame) return;

        Camera camera = Camera.main;
        if (camera == null) { Plugin.Log.LogWarning("[Probe] カメラが見つかりません。"); return; }
        Ray ray = new(camera.transform.position, camera.transform.forward);
        Plugin.Log.LogInfo($"[Probe] ===== 調査: カメラ位置={ray.origin} =====");

        // ~0 tests every layer; trigger colliders are ignored.
        if (Physics.Raycast(ray, out RaycastHit hit, MaxDistance, ~0, QueryTriggerInteraction.Ignore))
        {
            GameObject hitObject = hit.collider.gameObject;
            Plugin.Log.LogInfo($"[Probe] 当たり判定: {HazardGround.GetPath(hitObject.transform)} 距離={hit.distance:F1} " +
                $"layer={LayerMask.LayerToName(hitObject.layer)} tag={hitObject.tag} 変換済み={hitObject.TryGetComponent<HotGroundMarker>(out _)} 位置={hit.point}" +
                $" 範囲Y={hit.collider.bounds.min.y:F1}～{hit.collider.bounds.max.y:F1}" +
                (VanillaZones.CitadelAxisDistance(hitObject.transform, hit.point) is float cd
                    ? $" 外壁の軸からの距離={cd:F1}m" : string.Empty));
        }
        else Plugin.Log.LogInfo("[Probe] 当たり判定: なし");

        var rendered = new List<(float distance, Renderer renderer)>();
        foreach (Transform root in HazardGround.CurrentRoots())
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>())
                if (renderer.enabled && renderer.bounds.IntersectRay(ray, out float enter) && enter <= MaxDistance)
                    rendered.Add((enter, renderer));
        rendered.Sort((a, b) => a.distance.CompareTo(b.distance));
        for (int i = 0; i < rendered.Count && i < MaxEntries; i++)
        {
            Renderer renderer = rendered[i].renderer;
            GameObject go = renderer.gameObject;
            // The true argument also finds colliders on inactive objects, searching this object
            // and then its parents.
            Collider collider = go.GetComponentInParent<Collider>(true);
            Plugin.Log.LogInfo($"[Probe] 表示[{i}] {HazardGround.GetPath(go.transform)} 距離={rendered[i].distance:F1} " +
                $"layer={LayerMask.LayerToName(go.layer)} tag={go.tag} materials=[{HazardGround.MaterialNames(renderer.sharedMaterials)}] " +
                $"当たり判定={(collider != null ? collider.name : "なし")} 変換済み={HazardGround.IsConverted(renderer)}" +
                (HazardGround.KeptReason(renderer) is { } kept ? " 元のままの理由=" + kept : string.Empty));
        }
    }
}
