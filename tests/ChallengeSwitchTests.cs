/*
 * The challenge switch: the custom-run rows, the state kept in step between players, PatchGate,
 * the run parameters and stamina mode, the grapple item, the HardcoreMode bridge and the rescue
 * hook restrictions, each driven as the game drives it.
 */
using System.IO;
using System.Linq;
using BepInEx;
using DontTouchTheGround.HotGround;
using DontTouchTheGround.Network;
using DontTouchTheGround.UI;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DontTouchTheGround.Tests;

/// <summary>
/// Registers a plug-in under the GUID HardcoreMode with one bool entry, General/Enabled, that
/// defaults to true. This gives the HardcoreMode bridge test a loaded plug-in whose live value and
/// config file it can compare.
/// </summary>
[BepInPlugin("HardcoreMode", "HardcoreMode", "1.0.0")]
public class FakeHardcoreMode : BaseUnityPlugin
{
    /// <summary>
    /// Binding in Awake creates the entry with its default of true. The bridge test later expects
    /// that default still to be in the file after the in-memory value has been switched off.
    /// </summary>
    private void Awake() => Config.Bind("General", "Enabled", true, "Hardcore mode");
}

public class ChallengeSwitchTests : HostTest
{
    /// <summary>
    /// The outbox holds every RPC sent since it was last cleared. Tests that only want later sends
    /// clear it first, then filter by method name here.
    /// </summary>
    private static StandIn.RpcMessage[] Sent(string method) => StandIn.Network.Outbox.Where(m => m.Method == method).ToArray();

    [Fact]
    public void The_custom_run_row_switches_the_challenge_and_is_added_once()
    {
        StartPlugin();
        StandIn.MapBuilder.Build(Biome.BiomeType.Shore);

        var window = StandIn.CustomRunWindow.Open();
        window.OnOpen();

        // Single() is the "added once" check: the window is opened and then OnOpen runs again, yet
        // exactly one challenge row may exist.
        var row = window.GetComponentsInChildren<DontTouchTheGroundOptionToggle>(true).Single();
        Assert.Equal("DontTouchTheGroundToggle", row.name);
        // Sibling index 1 puts the row directly after the window's first child.
        Assert.Equal(1, row.transform.GetSiblingIndex());
        Assert.Equal("DON'T TOUCH THE GROUND", row.GetComponentInChildren<TMPro.TMP_Text>().text);
        // A click on the row's button turns the challenge on, ticks the toggle and saves the
        // setting to the config file. The run's Grapple setting stays at 0.
        row.GetComponentInChildren<Button>().onClick.Invoke();
        Assert.True(ModState.Enabled);
        Assert.True(row.toggle.isOn);
        Assert.Contains("DontTouchTheGroundEnabled = true", ConfigText);
        Assert.Equal(0, RunSettings.GetValue(RunSettings.SETTINGTYPE.Grapple, false));

        // RestoreDefault clears both the plug-in state and the toggle, not just the visual.
        row.RestoreDefault();
        Assert.False(ModState.Enabled);
        Assert.False(row.toggle.isOn);
    }

    [Fact]
    public void With_Groundless_available_a_second_row_switches_Groundless_and_its_patches()
    {
        StartPlugin();
        // The flag has to be set before the window opens, or the second row is not offered.
        Plugin.GroundlessAvailable.Value = true;
        StandIn.MapBuilder.Build(Biome.BiomeType.Shore);
        var lineCheck = AccessTools.Method(typeof(HelperFunctions), nameof(HelperFunctions.LineCheck));

        // The Groundless flag on the row component tells the GROUNDLESS row apart from the plain
        // challenge row.
        var row = StandIn.CustomRunWindow.Open().GetComponentsInChildren<DontTouchTheGroundOptionToggle>(true).Single(r => r.Groundless);
        Assert.Equal("GROUNDLESS", row.GetComponentInChildren<TMPro.TMP_Text>().text);
        // Setting isOn directly, without a click, is enough. Groundless turns on while the plain
        // challenge stays off, so the two settings are independent.
        row.toggle.isOn = true;
        Assert.True(ModState.Groundless);
        Assert.False(ModState.Enabled);
        // The Harmony patch on LineCheck is only expected after a frame has run, not inside the
        // toggle callback.
        Frames();
        Assert.True(Patched(lineCheck));
        Assert.Contains("GroundlessEnabled = true", ConfigText);

        row.toggle.isOn = false;
        // Switching Groundless off removes the LineCheck patch again, also on a later frame.
        Frames();
        Assert.False(Patched(lineCheck));
    }

    [Fact]
    public void The_master_sends_its_state_to_everyone_when_it_changes_and_to_each_player_who_joins()
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Shore);
        // The map builder already adds one network component. Calling GameUtils.Awake a second
        // time must not add another one.
        Assert.Single(map.GameUtils.GetComponents<DontTouchTheGroundNetwork>());
        map.GameUtils.Awake();
        Assert.Single(map.GameUtils.GetComponents<DontTouchTheGroundNetwork>());
        StandIn.Network.SetMaster();
        // As master, the request is applied locally and then broadcast rather than sent to anyone
        // for approval.
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        Frames();

        var joined = StandIn.Network.AddRemotePlayer(2);

        // A player who joins gets a DTTG_State aimed at that player alone. The arguments are
        // (enabled, groundless), so (true, false) here.
        var toJoiner = Sent("DTTG_State").Single(m => m.TargetPlayer == joined);
        Assert.Equal(new object[] { true, false }, toJoiner.Args);
        // Clearing the outbox leaves only the broadcast caused by the next change to be counted.
        StandIn.Network.Outbox.Clear();
        DontTouchTheGroundNetwork.RequestSetEnabled(false);
        Frames(2);
        // One change gives exactly one DTTG_State, sent to Others with the new pair (false,
        // false).
        var toAll = Sent("DTTG_State").Single();
        Assert.Equal(RpcTarget.Others, toAll.Target);
        Assert.Equal(new object[] { false, false }, toAll.Args);
    }

    [Fact]
    public void A_guest_applies_the_masters_state_and_its_click_becomes_a_request()
    {
        StartPlugin();
        Plugin.GroundlessAvailable.Value = true;
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Shore);
        // The guest receives the master's state with Groundless on. It applies both flags and
        // writes them to its config, but sends nothing back, as the empty outbox shows.
        JoinAsGuest(map, groundless: true);
        Assert.True(ModState.Enabled);
        Assert.Contains("DontTouchTheGroundEnabled = true", ConfigText);
        Assert.Contains("GroundlessEnabled = true", ConfigText);
        Assert.Empty(StandIn.Network.Outbox);

        // GetComponentInChildren returns the first row, which is the plain challenge row, not the
        // GROUNDLESS one.
        var row = StandIn.CustomRunWindow.Open().GetComponentInChildren<DontTouchTheGroundOptionToggle>(true);
        // A guest's click does not change its own state, which is still true. Instead it sends a
        // DTTG_RequestSetEnabled to the master with the flipped value, false.
        row.GetComponentInChildren<Button>().onClick.Invoke();
        Assert.True(ModState.Enabled);
        var request = Sent("DTTG_RequestSetEnabled").Single();
        Assert.Equal(RpcTarget.MasterClient, request.Target);
        Assert.Equal(new object[] { false }, request.Args);
    }

    [Fact]
    public void The_master_picks_the_run_parameters_once_per_map_and_sends_them()
    {
        StartPlugin();
        StandIn.MapBuilder.Build(Biome.BiomeType.Shore);
        StandIn.Network.AddRemotePlayer(2);
        StandIn.Network.SetMaster();
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        // At the 60 frames per second that Converted's half-second of 30 frames implies, this is
        // two seconds. Single() therefore proves the parameters go out once per map, not once per
        // frame.
        Frames(120);

        var sent = Sent("DTTG_RunParams").Single();
        Assert.Equal(RpcTarget.Others, sent.Target);
        // The arguments are the cold-rock share, the seed and the grapple-stamina flag, in that
        // order, and must equal what the master itself holds.
        Assert.Equal(new object[] { RunParams.AlpineColdRockShare, RunParams.Seed, false }, sent.Args);
    }

    [Fact]
    public void A_guest_asks_every_second_takes_the_first_answer_and_otherwise_falls_back_after_15_seconds()
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Shore);
        var view = JoinAsGuest(map);
        StandIn.Engine.Run(2.5f);
        // In 2.5 s of one request per second, two or three requests are sent, depending on whether
        // one goes out at the start.
        Assert.InRange(Sent("DTTG_RunParamsRequest").Length, 2, 3);
        Assert.False(RunParams.Ready);

        StandIn.Network.Deliver(view, "DTTG_RunParams", PhotonNetwork.MasterClient, 0.5f, 42, true);
        // A second answer with other values is ignored: seed 42 and the grapple-stamina flag from
        // the first answer remain.
        StandIn.Network.Deliver(view, "DTTG_RunParams", PhotonNetwork.MasterClient, 0.1f, 7, false);
        Assert.True(RunParams.Ready);
        Assert.Equal(42, RunParams.Seed);
        Assert.True(RunParams.GrappleStamina);

        // A new map resets the parameters. With no answer, after more than 15 s the guest falls
        // back to seed 0 and its own configured cold-rock share.
        StandIn.MapBuilder.Build(Biome.BiomeType.Shore);
        StandIn.Engine.Run(16f);
        Assert.True(RunParams.Ready);
        Assert.Equal(0, RunParams.Seed);
        Assert.Equal(Plugin.AlpineColdRockShare.Value, RunParams.AlpineColdRockShare, 3);
    }

    [Theory]
    [InlineData("Normal", 0, 4f)]
    [InlineData("Easy", 1, 1f)]
    public void Stamina_mode_sets_the_climbing_cost_whatever_the_runs_Grapple_setting(string mode, int grapple, float times)
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        // The config file is written before StartPlugin so the stamina mode is read at load.
        // Normal is expected to give four times the base climbing cost and Easy one times,
        // whatever the Grapple setting is.
        File.WriteAllText(Path.Combine(Root, "config", "DontTouchTheGround.cfg"), $"[General]\nStaminaMode = {mode}\n");
        StartPlugin();
        RunSettings.SetValue(RunSettings.SETTINGTYPE.Grapple, grapple);
        var climbing = StandIn.MapBuilder.Build(Biome.BiomeType.Shore).Local.refs.climbing;
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        Frames(2);

        // Four decimal places of tolerance allow for float rounding in the multiplied cost.
        Assert.Equal(climbing.climbStaminaUsage * times, climbing.GetClimbStaminaUsage(), 4);
    }

    [Fact]
    public void In_a_Grapple_run_the_local_character_gets_the_hook_once_off_the_beach_pass_out()
    {
        StartPlugin();
        RunSettings.SetValue(RunSettings.SETTINGTYPE.Grapple, 1);
        var local = StandIn.MapBuilder.Build(Biome.BiomeType.Shore).Local;
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        // A non-zero passedOutOnTheBeach means the beach pass-out is still running.
        local.data.passedOutOnTheBeach = 1f;

        local.TestSpawnChallengeItems();
        Frames(10);
        // While it runs, no item is given even after ten frames.
        Assert.All(local.player.itemSlots, slot => Assert.Null(slot.prefab));
        local.data.passedOutOnTheBeach = 0f;
        Frames(2);

        // Two frames after the pass-out ends, slot 0 holds the grapple-mode item.
        Assert.Equal(RunSettings.GRAPPLE_MODE_ITEM, local.player.itemSlots[0].prefab.name);
    }

    [Fact]
    public void A_challenge_run_switches_HardcoreMode_off_without_saving_it()
    {
        StartPlugin();
        var hardcore = StandIn.BepInExHost.Load<FakeHardcoreMode>();
        // The challenge is on before the map is built, because the map load is when HardcoreMode
        // is switched off.
        DontTouchTheGroundNetwork.RequestSetEnabled(true);

        StandIn.MapBuilder.Build(Biome.BiomeType.Shore);

        Assert.True(hardcore.Config.TryGetEntry<bool>("General", "Enabled", out var enabled));
        Assert.False(enabled.Value);
        // The in-memory entry reads false while the file still holds true, so the change was never
        // saved.
        Assert.Contains("Enabled = true", File.ReadAllText(hardcore.Config.ConfigFilePath));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Rescue_hook_restrictions_follow_the_setting_of_the_player_who_fired(bool removed)
    {
        StartPlugin();
        Plugin.RemoveHookRestrictions.Value = removed;
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Shore);
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        Frames(2);
        var hook = map.Local.refs.items.SpawnItemInHand(RunSettings.GRAPPLE_MODE_ITEM).GetComponent<RescueHook>();
        var rock = map.RocksOf(Biome.BiomeType.Shore).Last();
        // The camera is aimed at the centre of the last Shore rock so that the hook has something
        // to hit.
        map.Camera.transform.rotation = Quaternion.LookRotation(rock.bounds.center - map.Camera.transform.position);
        // The character is marked airborne before firing.
        map.Local.data.isGrounded = false;

        hook.Fire();
        Assert.True(hook.isPulling);
        // Firing starts a pull and sets a fall timer.
        Assert.True(map.Local.data.fallSeconds > 0f);
        StandIn.Engine.Run(Plugin.HookShotFallSeconds.Value + 0.05f);
        // Just past HookShotFallSeconds, the timer has reached zero only when restrictions are
        // removed. With restrictions kept it is still running.
        Assert.Equal(removed, map.Local.data.fallSeconds == 0f);

        hook.RPCA_LetGo();
        // Letting go leaves no grab block and no wobble when restrictions are removed, and both
        // are non-zero when they are kept.
        Assert.Equal(removed, map.Local.refs.climbing.grabBlockedFor == 0f);
        Assert.Equal(removed, map.Local.data.wobbleSeconds == 0f);
    }
}
