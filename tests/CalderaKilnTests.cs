/*
 * The Caldera and the Kiln: the Kiln's rising lava (or the Citadel's fog), the Caldera lava that
 * rises with the group's time on the ground, the sinking rocks, the condors and the eruptions, each
 * driven as the game and the players drive them.
 */
using System.Linq;
using DontTouchTheGround.Network;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace DontTouchTheGround.Tests;

/// <summary>
/// These tests follow the same pattern as the Alpine tests. Roles are set through StandIn.Network,
/// and the challenge is switched on with RequestSetEnabled or joined through JoinAsGuest. Time is
/// then moved on before sent RPCs and object state are read.
/// </summary>
public class CalderaKilnTests : HostTest
{
    private static StandIn.RpcMessage[] Sent(string method) => StandIn.Network.Outbox.Where(m => m.Method == method).ToArray();

    /// <summary>
    /// Unlike Place alone, this sets the grounded flag, so ground-time and standing logic count the
    /// character as on the ground.
    /// </summary>
    private static void StandAt(Character character, Vector3 feet)
    {
        StandIn.Characters.Place(character, feet);
        character.data.isGrounded = true;
    }

    /// <summary>
    /// Segment.Caldera cast to int indexes the biome list. The true flag finds the Lava even when
    /// inactive.
    /// </summary>
    private static Transform CalderaLava(StandIn.BuiltMap map) =>
        map.Biomes[(int)Segment.Caldera].GetComponentInChildren<Lava>(true).transform;

    [Fact]
    public void The_Kiln_lava_travels_in_half_its_time_while_on_and_in_its_own_time_when_off()
    {
        StartPlugin();
        var lava = StandIn.MapBuilder.Build(Biome.BiomeType.Kiln).RisingLava;
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        // After ten seconds on, the Kiln lava's travelTime is 150, half of its own 300. Switching
        // off puts 300 back while the lava keeps its height within 0.1.
        StandIn.Engine.Run(10f);
        Assert.Equal(150f, lava.travelTime);
        var height = lava.transform.position.y;

        DontTouchTheGroundNetwork.RequestSetEnabled(false);
        Frames();

        Assert.Equal(300f, lava.travelTime);
        Assert.Equal(height, lava.transform.position.y, 0.1f);
    }

    [Theory]
    [InlineData(Biome.BiomeType.Kiln, 10f)]
    [InlineData(Biome.BiomeType.Tower, 25f)]
    public void The_master_starts_the_Kiln_field_once_every_living_character_is_high_enough_above_the_Caldera_campfire(
        Biome.BiomeType kiln, float height)
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(kiln);
        // Even though initialWaitTime is only 1 second, the lava has not started after the 3
        // seconds run below, so the start waits for the height rule.
        map.RisingLava.initialWaitTime = 1f;
        StandIn.Network.SetMaster();
        var campfire = map.Campfires[(int)Segment.Caldera].transform.position;
        var other = StandIn.Characters.Spawn(campfire, false);
        // The dead character stays at campfire height and is ignored. The other character, 2 m
        // short of the height, holds the start back until it stands exactly at the height.
        var dead = StandIn.Characters.Spawn(campfire, false);
        dead.DieInstantly();
        StandAt(map.Local, campfire + Vector3.up * (height + 5f));
        StandAt(other, campfire + Vector3.up * (height - 2f));
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        StandIn.Engine.Run(3f);
        Assert.False(map.RisingLava.started);

        StandAt(other, campfire + Vector3.up * height);
        Frames(2);

        Assert.True(map.RisingLava.started);
        // The master tells the others once. The first three arguments are true, false and 0, and
        // the fourth is 1.01 to within 0.0001.
        var sync = Sent("RPC_SyncLava").Single();
        Assert.Equal(RpcTarget.Others, sync.Target);
        Assert.Equal(new object[] { true, false, 0f }, sync.Args.Take(3));
        Assert.Equal(1.01f, (float)sync.Args[3], 0.0001f);
    }

    [Fact]
    public void The_master_adds_everyones_ground_time_and_lifts_the_Caldera_lava_by_it_then_lowers_it_when_off()
    {
        StartPlugin();
        // At 1 m per ground second, the lava's rise in metres equals the summed ground seconds.
        Plugin.CalderaLavaRisePerGroundSecond.Value = 1f;
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Volcano);
        var lava = CalderaLava(map);
        var start = lava.position.y;
        var guest = StandIn.Network.AddRemotePlayer(2);
        StandIn.Network.SetMaster();
        map.Local.data.isGrounded = true;
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        StandIn.Engine.Run(3f);
        // Three grounded local seconds count. With fullyConscious off, the local character adds
        // nothing over the next 5 seconds, and the guest's report adds 4, so the sum sent is 3 + 4
        // = 7.
        map.Local.data.fullyConscious = false;

        StandIn.Network.Deliver(map.GameUtils.GetComponent<PhotonView>().ViewID, "DTTG_CalderaGroundTime", guest, 4f);
        StandIn.Engine.Run(5f);

        // The last DTTG_CalderaLava to the others carries 7 twice. The local lava sits at its
        // start plus the second value, and it moves through a parent named
        // DontTouchTheGround_LavaOffset.
        var sent = Sent("DTTG_CalderaLava").Last();
        Assert.Equal(RpcTarget.Others, sent.Target);
        Assert.Equal(7f, (float)sent.Args[0], 0.05f);
        Assert.Equal((float)sent.Args[0], (float)sent.Args[1]);
        Assert.Equal(start + (float)sent.Args[1], lava.position.y, 0.01f);
        Assert.Equal("DontTouchTheGround_LavaOffset", lava.parent.name);

        // Once switched off, the lava is back at its start within 4 seconds.
        DontTouchTheGroundNetwork.RequestSetEnabled(false);
        StandIn.Engine.Run(4f);
        Assert.Equal(start, lava.position.y, 0.01f);
    }

    [Fact]
    public void A_guest_reports_its_ground_time_each_second_and_lifts_its_lava_toward_the_masters_target()
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Volcano);
        var lava = CalderaLava(map);
        var start = lava.position.y;
        // JoinAsGuest returns the view ID that the master's messages are delivered to.
        var view = JoinAsGuest(map);
        map.Local.data.isGrounded = true;
        // 3.5 grounded seconds give 3 or 4 reports to the master, about one a second, summing to
        // between 2.5 and 3.51.
        StandIn.Engine.Run(3.5f);

        var reports = Sent("DTTG_CalderaGroundTime");
        Assert.All(reports, r => Assert.Equal(RpcTarget.MasterClient, r.Target));
        Assert.InRange(reports.Length, 3, 4);
        Assert.InRange(reports.Sum(r => (float)r.Args[0]), 2.5f, 3.51f);

        // The master's message carries 20 and 5. The guest's lava rises 2 m in the first second
        // and stops at 5 m after three, so the second value is the height it heads for.
        StandIn.Network.Deliver(view, "DTTG_CalderaLava", PhotonNetwork.MasterClient, 20f, 5f);
        StandIn.Engine.Run(1f);
        Assert.Equal(start + 2f, lava.position.y, 0.05f);
        StandIn.Engine.Run(2f);
        Assert.Equal(start + 5f, lava.position.y, 0.01f);
    }

    [Fact]
    public void The_master_sinks_a_Caldera_rock_while_someone_stands_on_it_sends_it_and_puts_it_back_when_off()
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Volcano);
        // Rock 0 of the Volcano map is the one stood on. The joiner is the remote player that
        // later asks for the snapshot.
        var rock = map.RocksOf(Biome.BiomeType.Volcano)[0];
        var start = rock.transform.position;
        var joiner = StandIn.Network.AddRemotePlayer(2);
        StandIn.Network.SetMaster();
        StandAt(map.Local, new Vector3(rock.bounds.center.x, rock.bounds.max.y, rock.bounds.center.z));
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        StandIn.Engine.Run(2f);

        // Two seconds of standing sink the rock by 0.9 to 1 m. The first world state, on channel 3
        // to All, holds 0 and 1 for it.
        Assert.InRange(start.y - rock.transform.position.y, 0.9f, 1f);
        var state = Sent("DTTG_WorldState").First();
        Assert.Equal(RpcTarget.All, state.Target);
        Assert.Equal((byte)3, state.Args[0]);
        Assert.Equal(new[] { 0f, 1f }, state.Args[2]);

        // After stepping off, the rock stops within a second. The last state holds 0 as its second
        // value and the sunk depth as its first.
        map.Local.data.isGrounded = false;
        StandIn.Engine.Run(1f);
        var stopped = rock.transform.position;
        StandIn.Engine.Run(1f);
        Assert.Equal(stopped, rock.transform.position);
        var last = (float[])Sent("DTTG_WorldState").Last().Args[2];
        Assert.Equal(0f, last[1]);
        Assert.Equal(start.y - stopped.y, last[0], 0.001f);

        // The snapshot to the joiner repeats those floats. Switching off then puts the rock back
        // at its start.
        StandIn.Network.Deliver(map.GameUtils.GetComponent<PhotonView>().ViewID, "DTTG_SnapshotRequest", joiner, (byte)3);
        var snapshot = Sent("DTTG_Snapshot").Single();
        Assert.Equal(joiner, snapshot.TargetPlayer);
        Assert.Equal(last, snapshot.Args[2]);

        DontTouchTheGroundNetwork.RequestSetEnabled(false);
        Frames(2);
        Assert.Equal(start, rock.transform.position);
    }

    [Fact]
    public void A_guest_reports_its_rock_on_channel_3_and_moves_it_down_to_the_masters_snapshot()
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Volcano);
        var rock = map.RocksOf(Biome.BiomeType.Volcano)[0];
        var start = rock.transform.position;
        // As a guest, standing sends one DTTG_Report on channel 3 to the master, with 1 for this
        // rock, plus a channel 3 snapshot request. The rock itself does not move.
        var view = JoinAsGuest(map);
        StandAt(map.Local, new Vector3(rock.bounds.center.x, rock.bounds.max.y, rock.bounds.center.z));
        Frames(2);

        var report = Sent("DTTG_Report").First();
        Assert.Equal(RpcTarget.MasterClient, report.Target);
        Assert.Equal((byte)3, report.Args[0]);
        Assert.Equal(new[] { 1f }, report.Args[2]);
        Assert.Contains(Sent("DTTG_SnapshotRequest"), m => (byte)m.Args[0] == 3);
        Assert.Equal(start, rock.transform.position);

        // The snapshot reuses the report's index array. With a first value of 1, the rock goes
        // down 1 m within 2 seconds.
        StandIn.Network.Deliver(view, "DTTG_Snapshot", PhotonNetwork.MasterClient, (byte)3, report.Args[1], new[] { 1f, 0f });
        StandIn.Engine.Run(2f);
        Assert.Equal(start.y - 1f, rock.transform.position.y, 0.001f);
    }

    [Fact]
    public void Condors_fly_and_scan_by_the_multipliers_while_on_and_get_their_own_values_back_when_off()
    {
        StartPlugin();
        StandIn.MapBuilder.Build(Biome.BiomeType.Volcano);
        // The Volcano map has a single condor.
        var condor = Object.FindObjectsByType<Condor>(FindObjectsSortMode.None).Single();
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        Frames(2);
        // While on, the loop duration of 20 is divided by 3, the swoop time of 3 becomes 1, and
        // the scan distance of 30 becomes 120. Switching off gives back 20, 3 and 30.
        Assert.Equal(20f / 3f, condor.loopDuration, 0.001f);
        Assert.Equal(1f, condor.swoopTime, 0.001f);
        Assert.Equal(120f, condor.scanCharacterSuccessDistance, 0.001f);

        DontTouchTheGroundNetwork.RequestSetEnabled(false);
        Frames(2);
        Assert.Equal((20f, 3f, 30f), (condor.loopDuration, condor.swoopTime, condor.scanCharacterSuccessDistance));
    }

    [Fact]
    public void Standing_still_on_Caldera_ground_calls_a_condor_that_carries_the_player_off_to_a_nest_or_the_last_campfire()
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Volcano);
        var condor = Object.FindObjectsByType<Condor>(FindObjectsSortMode.None).Single();
        map.Local.data.isGrounded = true;
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        // A grounded character that never moves is dived at just past CondorStillSeconds. After
        // the swoop time the condor carries it. After CondorCarrySeconds it is set down either 2 m
        // above the nest or at the Alpine campfire's height within baseCampSpread of it.
        StandIn.Engine.Run(Plugin.CondorStillSeconds.Value + 0.1f);
        Assert.Equal((Condor.CondorState.Diving, map.Local), (condor._state, condor._targetChar));

        StandIn.Engine.Run(condor.swoopTime + 0.1f);
        Assert.Equal(condor, map.Local.data.carrierCondor);
        StandIn.Engine.Run(Plugin.CondorCarrySeconds.Value);

        Assert.Null(map.Local.data.carrierCondor);
        Assert.Equal(Condor.CondorState.None, condor._state);
        var feet = StandIn.Characters.Feet(map.Local);
        var campfire = map.Campfires[(int)Segment.Alpine].transform.position;
        Assert.True(Vector3.Distance(feet, condor.nest.transform.position + Vector3.up * 2f) < 0.01f
            || (Mathf.Abs(feet.y - campfire.y) < 0.01f && Vector3.Distance(feet, campfire) <= CharacterSpawner.baseCampSpread),
            $"landed at {feet}");
    }

    [Fact]
    public void Near_a_campfire_or_moving_about_no_condor_comes()
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Volcano);
        var condor = Object.FindObjectsByType<Condor>(FindObjectsSortMode.None).Single();
        var campfire = map.Campfires[(int)Segment.Caldera].transform.position;
        // Inside CondorCampfireSafeRadius of the Caldera campfire, twice the still seconds bring
        // no condor.
        StandAt(map.Local, campfire + new Vector3(Plugin.CondorCampfireSafeRadius.Value - 2f, 0f, 0f));
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        StandIn.Engine.Run(Plugin.CondorStillSeconds.Value * 2f);
        Assert.Equal(Condor.CondorState.None, condor._state);

        // Odd steps move the character CondorStillDistance + 1 to the side and even steps move it
        // back. Each position is held for 0.9 of the still seconds, so no stretch of stillness
        // reaches the limit.
        for (var step = 0; step < 6; step++)
        {
            StandAt(map.Local, map.LocalFeet + Vector3.right * (step % 2) * (Plugin.CondorStillDistance.Value + 1f));
            StandIn.Engine.Run(Plugin.CondorStillSeconds.Value * 0.9f);
        }
        Assert.Equal(Condor.CondorState.None, condor._state);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_condor_catches_a_player_flying_on_their_own_hook_from_farther_away(bool hooked)
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Volcano);
        var condor = Object.FindObjectsByType<Condor>(FindObjectsSortMode.None).Single();
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        var trigger = condor.carryTrigger.GetComponent<Collider>().bounds;
        var hook = map.Local.refs.items.SpawnItemInHand(RunSettings.GRAPPLE_MODE_ITEM).GetComponent<RescueHook>();
        // The character hangs 0.7 m beyond the side of the carry trigger and 1.25 m below its
        // centre, outside the trigger, and stays airborne for 5 seconds.
        StandIn.Characters.Place(map.Local, trigger.center + new Vector3(trigger.extents.x + 0.7f, -1.25f, 0f));
        map.Local.data.isGrounded = false;
        StandIn.Engine.Run(5f);
        if (hooked)
        {
            // Looking almost straight down, the fired hook is pulling. Only then does the condor
            // take the character from this distance.
            map.Camera.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -1f, 0.1f));
            hook.Fire();
            Assert.True(hook.isPulling);
        }
        Frames(2);

        Assert.Equal(hooked, map.Local.data.carrierCondor == condor);
    }

    [Fact]
    public void The_master_erupts_a_spawner_whose_Z_range_holds_a_player_and_sends_each_eruption_to_all()
    {
        StartPlugin();
        StandIn.MapBuilder.Build(Biome.BiomeType.Volcano);
        var spawner = Object.FindObjectsByType<EruptionSpawner>(FindObjectsSortMode.None).Single();
        StandIn.Network.AddRemotePlayer(2);
        StandIn.Network.SetMaster();
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        // The master runs 16 seconds with a guest present. Each eruption sent goes to All and
        // matches the spawner's list in order, and each lies within 155 in x and 140 in z of the
        // spawner.
        StandIn.Engine.Run(16f);

        var sent = Sent("RPCA_SpawnEruption");
        Assert.NotEmpty(sent);
        Assert.Equal(sent.Select(m => (Vector3)m.Args[0]), spawner.eruptions);
        Assert.All(sent, m => Assert.Equal(RpcTarget.All, m.Target));
        Assert.All(spawner.eruptions, p => Assert.True(Mathf.Abs(p.x - spawner.transform.position.x) <= 155f
            && Mathf.Abs(p.z - spawner.transform.position.z) <= 140f));
    }

    [Theory]
    [InlineData(Biome.BiomeType.Alpine, true)]
    [InlineData(Biome.BiomeType.Volcano, false)]
    public void No_extra_eruption_comes_with_nobody_in_the_Z_range_or_on_a_guest(Biome.BiomeType standOn, bool master)
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(standOn);
        // On the Alpine map the master has nobody in the spawner's Z range. On the Volcano map a
        // guest spawns none of its own. In both cases the spawner's list stays empty.
        if (master) DontTouchTheGroundNetwork.RequestSetEnabled(true);
        else JoinAsGuest(map);
        StandIn.Engine.Run(16f);

        Assert.Empty(Object.FindObjectsByType<EruptionSpawner>(FindObjectsSortMode.None).Single().eruptions);
    }
}
