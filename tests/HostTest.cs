/*
 * Each test starts from a fresh stand-in host: no objects, time 0, an offline room, a BepInEx
 * folder of its own, no Harmony patches, settings or ModState listeners left by an earlier test. The
 * plug-in keeps static state and Harmony patches are process-wide, so tests run one at a time.
 */
using System;
using System.IO;
using System.Reflection;
using DontTouchTheGround;
using HarmonyLib;
using Photon.Pun;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DontTouchTheGround.Tests;

public abstract class HostTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "dttg-tests", Guid.NewGuid().ToString("N"));

    protected HostTest()
    {
        new Harmony("DontTouchTheGround.Tests").UnpatchAll();
        foreach (var name in new[] { nameof(ModState.Changed), nameof(ModState.GroundlessChanged) })
        {
            typeof(ModState).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        }

        ModState.SetEnabled(false);
        ModState.SetGroundless(false);
        Settings.All.Clear();
        typeof(Plugin).GetProperty(nameof(Plugin.GroundlessEnabled), BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        NewGameSession();
        StandIn.Host.Reset(Root);
    }

    /// <summary>
    /// A new launch of the game: HotRockSource forgets what it found this session, and the
    /// plug-in's next-time stamps (static _next* floats) go back to 0 as time starts again at 0.
    /// </summary>
    protected static void NewGameSession()
    {
        foreach (var field in typeof(HotGround.HotRockSource).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
        {
            if (!field.IsInitOnly && !field.IsLiteral)
            {
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
        }
        foreach (var type in typeof(Plugin).Assembly.GetTypes())
        {
            foreach (var field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (field.FieldType == typeof(float) && field.Name.StartsWith("_next") && !field.IsInitOnly)
                {
                    field.SetValue(null, 0f);
                }
            }
        }
    }

    protected string ConfigText => File.ReadAllText(Path.Combine(Root, "config", "DontTouchTheGround.cfg"));

    /// <summary>BepInEx loads the plug-in: its Awake runs.</summary>
    protected static Plugin StartPlugin() => StandIn.BepInExHost.Load<Plugin>();

    protected static void Frames(int count = 1)
    {
        for (var i = 0; i < count; i++) StandIn.Engine.Step();
    }

    /// <summary>
    /// The local character is a guest of player 2, who has switched the challenge (and Groundless
    /// when asked) on; returns the GameUtils view the mod's messages go through.
    /// </summary>
    protected static int JoinAsGuest(StandIn.BuiltMap map, bool groundless = false)
    {
        StandIn.Network.SetGuest(2);
        var view = map.GameUtils.GetComponent<PhotonView>().ViewID;
        StandIn.Network.Deliver(view, "DTTG_State", PhotonNetwork.MasterClient, true, groundless);
        return view;
    }

    /// <summary>Whether any Harmony id has a patch on the method.</summary>
    protected static bool Patched(MethodBase method) => Harmony.GetPatchInfo(method)?.Owners.Count > 0;

    public void Dispose()
    {
        Assert.Empty(StandIn.Engine.Exceptions);
        StandIn.Engine.Reset();
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
