/*
 * Owns the mod's Harmony patches. [AlwaysPatched] classes are applied once at Init; the others
 * come and go with the mode: [GroundlessPatch] classes while Groundless mode is on, the rest while
 * the challenge or Groundless is on. A dormant mod leaves the game's code as the game wrote it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace DontTouchTheGround.Patches;

internal static class PatchGate
{
    /// <summary>One Harmony id per group, so removing a group leaves the other groups' patches on the same method.</summary>
    private sealed class Group
    {
        public Harmony Harmony;
        public readonly List<Type> Classes = new List<Type>();
        public bool Applied;

        public void Set(bool on)
        {
            if (on == Applied) return;
            Applied = on;
            if (on)
            {
                foreach (var type in Classes) Harmony.CreateClassProcessor(type).Patch();
            }
            else
            {
                Harmony.UnpatchAll(Harmony.Id);
            }

            Plugin.Log.LogInfo($"[PatchGate] {Harmony.Id}: {(on ? "ON" : "OFF")} ({Classes.Count})");
        }
    }

    private static Group _always;
    private static Group _active;
    private static Group _groundless;

    public static void Init(string harmonyId)
    {
        _always = new Group { Harmony = new Harmony(harmonyId) };
        _active = new Group { Harmony = new Harmony(harmonyId + ".active") };
        _groundless = new Group { Harmony = new Harmony(harmonyId + ".groundless") };
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(PatchGate).Assembly))
        {
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            if (type.IsDefined(typeof(AlwaysPatchedAttribute), false)) _always.Classes.Add(type);
            else if (type.IsDefined(typeof(GroundlessPatchAttribute), false)) _groundless.Classes.Add(type);
            else _active.Classes.Add(type);
        }

        _always.Set(true);
    }

    public static void Tick()
    {
        if (_always == null) return;
        _active.Set(ModState.Active || ModState.Groundless);
        _groundless.Set(ModState.Groundless);
    }
}
