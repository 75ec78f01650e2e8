/*
 * [Debug] LogStatusSources: tallies the poison, spores and cold added to the local character by
 * where they came from and writes the totals of each three seconds to the log. This mod's rocks
 * and ground are told apart by CollisionModifierPatches.CollidingOurs; anything else is named by
 * the type that called AddStatus (CollisionModifier for the game's own rocks, a spore cloud, ...).
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
internal static class StatusSourcePatch
{
    private const float LogInterval = 3f;

    private static readonly Dictionary<string, float> _totals = new Dictionary<string, float>();
    private static float _nextLog;

    [HarmonyPostfix]
    private static void Postfix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float amount)
    {
        if (!Plugin.LogStatusSources.Value || amount <= 0f || __instance.character == null || !__instance.character.IsLocal
            || statusType is not (CharacterAfflictions.STATUSTYPE.Poison or CharacterAfflictions.STATUSTYPE.Spores or CharacterAfflictions.STATUSTYPE.Cold))
        {
            return;
        }

        string key = $"{statusType} <- {(CollisionModifierPatches.CollidingOurs ? Plugin.Id : Caller())}";
        _totals[key] = (_totals.TryGetValue(key, out float total) ? total : 0f) + amount;
        if (Time.time < _nextLog) return;
        _nextLog = Time.time + LogInterval;
        Plugin.Log.LogInfo("[StatusSources] " + string.Join(", ", _totals.Select(pair => $"{pair.Key}: {pair.Value:F3}")));
        _totals.Clear();
    }

    /// <summary>The type of the first method on the stack outside CharacterAfflictions and this patch.</summary>
    private static string Caller()
    {
        foreach (StackFrame frame in new StackTrace().GetFrames() ?? new StackFrame[0])
        {
            // A patched method runs as Harmony's replacement, which Harmony maps back to the original.
            System.Type type = Harmony.GetMethodFromStackframe(frame)?.DeclaringType;
            if (type != null && type != typeof(StatusSourcePatch) && type != typeof(CharacterAfflictions)) return type.Name;
        }

        return "?";
    }
}
