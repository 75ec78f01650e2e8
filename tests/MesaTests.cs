/*
 * Mesa: the crumbling sandstone (synced on WorldSync channel 1) and the quicksand (meter, sinking,
 * jumps and walls, burial, and the help from hooks, hands and tornadoes), each driven as the game
 * and its players drive them on a Mesa map.
 */
using System;
using System.Linq;
using System.Reflection;
using DontTouchTheGround.HotGround;
using DontTouchTheGround.Network;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace DontTouchTheGround.Tests;

/// <summary>
/// Tests of the crumbling Mesa rocks. The base constructor resets the host first and this class's
/// constructor then restarts the quicksand clocks, so every test starts at time 0 with fresh
/// stamps.
/// </summary>
public class MesaCrumbleTests : HostTest
{
    /// <summary>
    /// Length of an unshrunk rock's local scale (1,1,1), about 1.732. Tests compare a rock's scale
    /// magnitude with Full minus speed times seconds: touch speed 0.2 for 0.5 s gives about 1.632.
    /// </summary>
    private static readonly float Full = Vector3.one.magnitude;

    /// <summary>
    /// Runs after HostTest's constructor has reset the host and NewGameSession, so these values are
    /// not overwritten afterwards.
    /// </summary>
    public MesaCrumbleTests() => RestartClocks();

    /// <summary>
    /// The plug-in's static time stamps assume that Time.time only grows, as in a game; each test's
    /// host starts it again at 0, so they go back to their first values.
    /// </summary>
    internal static void RestartClocks()
    {
        // Each entry names a static field and the value it gets back. The "last" stamps go to -100
        // so that, with time starting again at 0, they read as long past rather than as just now.
        foreach (var (type, name, value) in new[]
        {
            (typeof(MesaQuicksand), "_blockedJumpUntil", 0f),
            (typeof(MesaQuicksand), "_lastContact", -100f), (typeof(MesaQuicksand), "_lastHelp", -100f),
            (typeof(MesaQuicksand), "_lastHelpApplied", -100f),
        })
        {
            // The null-forgiving lookup means a renamed or removed field throws here instead of
            // being skipped silently.
            type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
        }
    }

    /// <summary>A Mesa map with the challenge on and its rocks converted; before runs on the map first.</summary>
    internal static StandIn.BuiltMap Mesa(Action<StandIn.BuiltMap> before = null)
    {
        // Awake runs before the map exists, as when BepInEx loads the plug-in at launch.
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Mesa);
        // The callback edits the map before the challenge is switched on, so the conversion that
        // follows sees any added, renamed or moved rocks.
        before?.Invoke(map);
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        // Ground checks then run on every movement step, so contact with rocks and sand is seen
        // each frame.
        map.Local.refs.movement.checkGroundEachStep = true;
        // Gives the enable request and the rock conversion three frames to take effect before the
        // test starts.
        Frames(3);
        return map;
    }

    internal static BoxCollider Rock(StandIn.BuiltMap map, int i = 0) => map.RocksOf(Biome.BiomeType.Mesa)[i];

    /// <summary>
    /// Counts frames as seconds times 60: 0.5 s is 30 frames and 0.1 s is 6. The character is
    /// placed again each frame because bounds.max.y is read anew, so it follows the rock's top down
    /// as it shrinks.
    /// </summary>
    private static void StandOn(Character character, Collider rock, float seconds)
    {
        for (var i = 0; i < seconds * 60f; i++)
        {
            StandIn.Characters.Place(character, new Vector3(rock.bounds.center.x, rock.bounds.max.y, rock.bounds.center.z));
            Frames();
        }
    }

    /// <summary>
    /// The two settings differ, so each row shows which one applied: touching for 0.5 s gives 1.732
    /// - 0.1, and climbing gives 1.732 - 0.3.
    /// </summary>
    [Theory]
    [InlineData(false, 0.2f)]
    [InlineData(true, 0.6f)]
    public void Touching_or_climbing_a_rock_shrinks_it_and_its_visual_copy_at_the_hosts_speed(bool climb, float speed)
    {
        GameObject copy = null;
        var map = Mesa(m =>
        {
            // Adds a sibling under the rock's parent, named like a LOD copy and sharing the rock's
            // material, so the test can check that it shrinks in step with the rock.
            copy = new GameObject("Rock 1_LOD1");
            copy.transform.SetParent(Rock(m).transform.parent, false);
            var own = Rock(m).GetComponent<MeshRenderer>();
            // The material is cloned and renamed before the copy gets it, so both renderers hold
            // the same instance.
            own.sharedMaterial = new Material(own.sharedMaterial) { name = "M_Rock_Mesa_1" };
            copy.AddComponent<MeshRenderer>().sharedMaterial = own.sharedMaterial;
        });
        Plugin.MesaCrumbleTouchSpeed.Value = 0.2f;
        Plugin.MesaCrumbleClimbSpeed.Value = 0.6f;
        var rock = Rock(map);

        if (climb)
        {
            // Half a unit left of the rock's face at its base and looking along +x, so the wall
            // climb finds the rock's side.
            StandIn.Characters.Place(map.Local, new Vector3(rock.bounds.min.x - 0.5f, rock.bounds.min.y, rock.bounds.center.z));
            map.Local.data.lookDirection_Flat = Vector3.right;
            map.Local.refs.climbing.TryToStartWallClimb();
            // Confirms the climb really started, so this row measures climbing speed and not touch
            // speed.
            Assert.True(map.Local.data.isClimbing);
            StandIn.Engine.Run(0.5f);
        }
        else
        {
            StandOn(map.Local, rock, 0.5f);
        }

        Assert.Equal(Full - speed * 0.5f, rock.transform.localScale.magnitude, 0.02f);
        // The copy must match the rock exactly, with no tolerance.
        Assert.Equal(rock.transform.localScale, copy.transform.localScale);
    }

    [Fact]
    public void A_guest_reports_contact_on_channel_1_asks_for_a_snapshot_and_plays_the_masters_state_forward()
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Mesa);
        // After this the local player is a guest and player 2 is master; the returned view carries
        // the mod's messages.
        var view = JoinAsGuest(map);
        Frames();
        StandIn.Network.Deliver(view, "DTTG_RunParams", PhotonNetwork.MasterClient, 0.5f, 1, false);
        Frames(3);
        var rock = Rock(map);
        var key = rock.GetComponent<CrumbleRock>().Key;

        // Six frames on the rock are enough to trigger both the report and the snapshot request.
        StandOn(map.Local, rock, 0.1f);

        Assert.Contains(StandIn.Network.Outbox, m => m.Method == "DTTG_SnapshotRequest" && (byte)m.Args[0] == 1);
        var report = StandIn.Network.Outbox.First(m => m.Method == "DTTG_Report");
        // The arguments are the channel byte, the touched keys and one float per key.
        Assert.Equal(new object[] { (byte)1, new[] { key }, new[] { 1f } }, report.Args);
        // The guest's contact alone leaves its own rock untouched; it only reports to the master.
        Assert.Equal(Vector3.one, rock.transform.localScale);

        // Each key gets a pair of values, the shrink and then the speed, in the same order the
        // master's snapshot uses. One second later the shrink should be 0.5 + 0.3 = 0.8.
        StandIn.Network.Deliver(view, "DTTG_WorldState", PhotonNetwork.MasterClient, (byte)1, new[] { key }, new[] { 0.5f, 0.3f });
        StandIn.Engine.Run(1f);
        Assert.Equal(0.8f, rock.GetComponent<CrumbleRock>().Shrink, 0.02f);
        StandIn.Engine.Run(4f);
        // By now the shrink is 0.5 + 0.3 * 5 = 2.0, past Full, and the scale is expected to be
        // exactly zero.
        Assert.Equal(Vector3.zero, rock.transform.localScale);
    }

    [Fact]
    public void The_master_answers_a_late_joiners_snapshot_request_with_the_rocks_that_shrank()
    {
        // Without JoinAsGuest the local player is master and shrinks rocks itself.
        var map = Mesa();
        StandOn(map.Local, Rock(map), 0.5f);
        var crumble = Rock(map).GetComponent<CrumbleRock>();
        var late = StandIn.Network.AddRemotePlayer(2);
        // Cleared so that Single below sees only the reply to the request.
        StandIn.Network.Outbox.Clear();

        StandIn.Network.Deliver(map.GameUtils.GetComponent<PhotonView>().ViewID, "DTTG_SnapshotRequest", late, (byte)1);

        var snapshot = StandIn.Network.Outbox.Single(m => m.Method == "DTTG_Snapshot");
        // The snapshot goes only to the player who asked, not to the room.
        Assert.Equal(late, snapshot.TargetPlayer);
        // For the single shrunk rock: the channel, its key, then its current shrink and speed.
        Assert.Equal(new object[] { (byte)1, new[] { crumble.Key }, new[] { crumble.Shrink, crumble.Speed } }, snapshot.Args);
    }

    [Fact]
    public void Rocks_that_share_a_key_shrink_from_local_contact_only()
    {
        BoxCollider twin = null;
        var map = Mesa(m =>
        {
            twin = UnityEngine.Object.Instantiate(Rock(m), Rock(m).transform.parent);
            twin.name = Rock(m).name;
        });
        var remote = StandIn.Network.AddRemotePlayer(2);
        var key = twin.GetComponent<CrumbleRock>().Key;
        Assert.Equal(Rock(map).GetComponent<CrumbleRock>().Key, key);

        // A remote player reports contact with the shared key. Half a second later the twin is
        // still unscaled, so a remote report does not shrink these rocks.
        StandIn.Network.Deliver(map.GameUtils.GetComponent<PhotonView>().ViewID, "DTTG_Report", remote, (byte)1, new[] { key }, new[] { 2f });
        StandIn.Engine.Run(0.5f);
        Assert.Equal(Vector3.one, twin.transform.localScale);

        StandOn(map.Local, twin, 0.5f);
        Assert.Equal(Full - Plugin.MesaCrumbleTouchSpeed.Value * 0.5f, twin.transform.localScale.magnitude, 0.02f);
        Assert.Equal(twin.transform.localScale, Rock(map).transform.localScale);
        // Nor does local contact with shared-key rocks produce a world-state broadcast.
        Assert.DoesNotContain(StandIn.Network.Outbox, m => m.Method == "DTTG_WorldState");
    }
}

/// <summary>
/// Tests of the quicksand meter. Every test calls OnSand first; the constructor restarts the clocks
/// and the sound state, which are static.
/// </summary>
public class QuicksandTests : HostTest
{
    /// <summary>
    /// Set by OnSand; it stays null until then.
    /// </summary>
    private StandIn.BuiltMap _map;
    private Character Local => _map.Local;

    public QuicksandTests()
    {
        MesaCrumbleTests.RestartClocks();
        MesaQuicksand.ResetSounds();
    }

    private static StandIn.RpcMessage[] Stages() => StandIn.Network.Outbox.Where(m => m.Method == "DTTG_QuicksandStage").ToArray();

    /// <summary>
    /// Searches every Transform for an exact name and returns null when none is found. Tests use
    /// that null to check that the floor or swirl was removed.
    /// </summary>
    private static GameObject Named(string name) =>
        UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

    private static Vector3 Feet(Character character) => StandIn.Characters.Feet(character);

    private static BoxCollider Rock(StandIn.BuiltMap map) => MesaCrumbleTests.Rock(map);

    /// <summary>The local character stands on Mesa sand with the challenge on.</summary>
    private void OnSand(Action<StandIn.BuiltMap> before = null)
    {
        _map = MesaCrumbleTests.Mesa(before);
        // With no start delay the meter begins at once; tests that need a delay set one
        // afterwards.
        Plugin.MesaQuicksandStartSeconds.Value = 0f;
    }

    /// <summary>One frame with the local body resting on its quicksand floor, where the game's physics would hold it.</summary>
    private void Step()
    {
        // The floor exists only while the character sinks. When it is absent the character is not
        // moved, and the frame runs as it is.
        var floor = Named("DontTouchTheGround_QuicksandFloor");
        if (floor != null)
        {
            // Keeps x and z but sets the feet to the floor's top, doing the job that physics would
            // do in the game.
            StandIn.Characters.Place(Local, new Vector3(Feet(Local).x, floor.GetComponent<Collider>().bounds.max.y, Feet(Local).z));
        }
        Frames();
    }

    private void Sink(float seconds)
    {
        // Sixty Steps per second, so each frame the body is placed back on a floor that may be
        // lower.
        for (var i = 0; i < seconds * 60f; i++) Step();
    }

    /// <summary>The player presses jump for two frames (at least one physics step).</summary>
    private void Jump()
    {
        // The press is held across two Steps, so at least one physics step sees it, and is then
        // cleared so it does not repeat.
        Local.input.jumpWasPressed = true;
        Step();
        Step();
        Local.input.jumpWasPressed = false;
    }

    /// <summary>Stands in the sand until the stage is reached; then the meter all but stops.</summary>
    private void SinkTo(int stage)
    {
        // At 10 stages a second the target comes quickly. At 0.05 a second a stage takes 20 s, so
        // the stage holds still through the short checks that follow.
        Plugin.MesaQuicksandStagesPerSecond.Value = 10f;
        while (MesaQuicksand.LocalStage < stage) Step();
        Plugin.MesaQuicksandStagesPerSecond.Value = 0.05f;
    }

    private Character Remote(float dx)
    {
        // The remote character is spawned level with the local feet, offset along x by dx. One
        // frame lets it register before use.
        var remote = StandIn.Characters.Spawn(Feet(Local) + new Vector3(dx, 0f, 0f), false);
        Frames();
        return remote;
    }

    [Fact]
    public void On_sand_the_meter_starts_after_the_delay_and_each_stage_is_broadcast_and_applied_by_the_sender()
    {
        OnSand();
        // A remote player is present while the stages are broadcast.
        StandIn.Network.AddRemotePlayer(2);
        Plugin.MesaQuicksandStartSeconds.Value = 1f;
        Plugin.MesaQuicksandStagesPerSecond.Value = 2f;

        // With a 1 s delay, 0.9 s (54 frames) passes with no stage. After a further 1.2 s the
        // meter has run about 1.1 s at 2 per second, which gives stages 1 and 2.
        Sink(0.9f);
        Assert.Empty(Stages());
        Sink(1.2f);

        var view = Local.refs.view.ViewID;
        Assert.Equal(new[] { new object[] { view, 1 }, new object[] { view, 2 } }, Stages().Select(m => m.Args));
        // Each stage message goes to RpcTarget.All, so the sender applies it too.
        Assert.All(Stages(), m => Assert.Equal(RpcTarget.All, m.Target));
        // 0.8 at stage 2 here and 0.5 at stage 5 in a later test fit a drop of 0.1 per stage.
        Assert.Equal(0.8f, Local.refs.movement.waterMovementModifier, 3);
    }

    [Theory]
    [InlineData("rock")]
    [InlineData("rope")]
    [InlineData("air")]
    public void Leaving_the_sand_resets_the_meter(string how)
    {
        OnSand();
        SinkTo(5);
        var rock = Rock(_map);
        switch (how)
        {
            case "rock":
                StandIn.Characters.Place(Local, new Vector3(rock.bounds.center.x, rock.bounds.max.y, rock.bounds.center.z));
                break;
            case "rope":
                Local.data.isRopeClimbing = true;
                break;
            default:
                StandIn.Characters.Place(Local, Feet(Local) + Vector3.up * 0.5f);
                StandIn.Engine.Run(0.9f);
                Assert.Equal(5, MesaQuicksand.LocalStage);
                break;
        }
        // The meter is nearly frozen from SinkTo, so any drop to 0 comes from leaving the sand and
        // not from decay.
        StandIn.Engine.Run(0.2f);

        Assert.Equal(0, MesaQuicksand.LocalStage);
    }

    [Fact]
    public void Above_10_the_meter_rises_at_the_fast_multiplier()
    {
        OnSand();
        Plugin.MesaQuicksandFastMultiplier.Value = 3f;
        SinkTo(10);
        // From stage 10, 10 per second times 3 is 30 per second. Over 0.2 s that adds about 6
        // stages, giving 16, and the range allows a frame either way.
        Plugin.MesaQuicksandStagesPerSecond.Value = 10f;

        Sink(0.2f);

        Assert.InRange(MesaQuicksand.LocalStage, 15, 17);
    }

    [Fact]
    public void A_sinking_body_stops_colliding_with_the_sand_rests_on_a_lowering_floor_and_slows_down()
    {
        OnSand();
        SinkTo(5);
        Sink(1f);

        var ground = _map.GroundOf(Biome.BiomeType.Mesa);
        Assert.All(Local.refs.ragdoll.colliderList, part => Assert.True(Physics.GetIgnoreCollision(part, ground)));
        var floor = Named("DontTouchTheGround_QuicksandFloor").GetComponent<BoxCollider>();
        // At stage 5 the floor's top sits (1.65 - 0.1) * 5 / 20, about 0.39, below the sand's top.
        Assert.Equal(ground.bounds.max.y - (1.65f - 0.1f) * 5 / 20, floor.bounds.max.y, 0.02f);
        Assert.Equal(0.5f, Local.refs.movement.waterMovementModifier, 3);

        // Rope climbing counts as leaving. The slowdown, the floor and the ignored collisions
        // should all be undone within the second that follows.
        Local.data.isRopeClimbing = true;
        Sink(1f);
        Assert.Equal(1f, Local.refs.movement.waterMovementModifier);
        Assert.Null(Named("DontTouchTheGround_QuicksandFloor"));
        Assert.False(Physics.GetIgnoreCollision(Local.refs.ragdoll.colliderList[0], ground));
    }

    [Fact]
    public void A_sinking_characters_ground_check_ignores_the_sand_and_its_contacts_under_the_sand_are_dropped()
    {
        // The rock is lowered 1.5 before the challenge is enabled, so its top lies under the
        // sand's surface.
        OnSand(m => Rock(m).transform.position += Vector3.down * 1.5f);
        var rock = Rock(_map);
        SinkTo(5);
        Sink(1f);
        var floorTop = Named("DontTouchTheGround_QuicksandFloor").GetComponent<BoxCollider>().bounds.max.y;

        // The feet are placed at the floor's height, 0.17 in front of the buried rock's near z
        // face.
        StandIn.Characters.Place(Local, new Vector3(rock.bounds.center.x, floorTop, rock.bounds.min.z - 0.17f));
        StandIn.Engine.Run(0.5f);
        Local.refs.movement.GroundCheck();

        Assert.Equal(floorTop, Local.refs.movement.groundSamples.Single().point.y, 3);
        Assert.Equal(Vector3.one, rock.transform.localScale);
    }

    [Fact]
    public void Past_10_the_swirl_and_its_loops_play_and_the_deep_sound_plays_once()
    {
        OnSand();
        var remote = Remote(3f);
        var view = remote.refs.view.ViewID;
        var sender = PhotonNetwork.PlayerListOthers.Single();
        // Stages for the remote character are delivered as if sent by the only other player, on
        // the GameUtils view.
        void Deliver(int stage) => StandIn.Network.Deliver(_map.GameUtils.GetComponent<PhotonView>().ViewID, "DTTG_QuicksandStage", sender, view, stage);

        Deliver(10);
        Frames(2);
        // Stage 10 alone does not start the swirl; it appears only past 10.
        Assert.Null(Named("DontTouchTheGround_QuicksandSwirl"));
        Deliver(11);
        Deliver(12);
        Frames(2);

        // The deep sound plays once even though both 11 and 12 arrived.
        Assert.Single(StandIn.AudioWorld.Played, p => p.Clip.name == Plugin.MesaQuicksandDeepSound.Value);
        var loop = Named("DontTouchTheGround_QuicksandSwirl").GetComponent<AudioSource>();
        Assert.True(loop.isPlaying && loop.loop && loop.clip.name == Plugin.MesaQuicksandSwirlLoops.Value);
        // Going back to 10 removes the swirl object.
        Deliver(10);
        Frames(2);
        Assert.Null(Named("DontTouchTheGround_QuicksandSwirl"));
    }

    /// <summary>
    /// Rows: no escape and no unlock is refused; escape is allowed; an unlock stage of 5, below
    /// stage 8, is allowed; an unlock stage of 15, above stage 8, is refused.
    /// </summary>
    [Theory]
    [InlineData(false, false, 0f, false)]
    [InlineData(true, false, 20f, true)]
    [InlineData(false, true, 5f, true)]
    [InlineData(false, true, 15f, false)]
    public void A_jump_in_the_sand_after_one_on_it_is_refused_unless_escape_is_allowed_and_each_try_takes_the_relief(
        bool escape, bool unlock, float unlockStage, bool allowed)
    {
        OnSand();
        Plugin.MesaQuicksandJumpEscape.Value = escape;
        Plugin.MesaQuicksandJumpUnlockEnabled.Value = unlock;
        Plugin.MesaQuicksandJumpUnlockStage.Value = unlockStage;
        Plugin.MesaQuicksandJumpRelief.Value = 5f;
        // The first jump, on the sand before any sinking, goes through normally.
        Jump();
        Assert.True(Local.data.sinceJump < 0.1f);
        SinkTo(8);
        var stamina = Local.data.currentStamina;

        Jump();

        Assert.True(Local.data.sinceJump > 0.5f);
        Assert.Equal(allowed ? 3 : 8, MesaQuicksand.LocalStage);
        Assert.Equal(allowed, Local.data.currentStamina < stamina);
        // After 0.35 s, only allowed rows get a real jump from the next press.
        Sink(0.35f);
        Jump();
        Assert.Equal(allowed, Local.data.sinceJump < 0.1f);
    }

    [Fact]
    public void A_sinking_player_who_hops_off_the_floor_cannot_jump_in_the_air_lands_again_and_the_meter_goes_on()
    {
        OnSand();
        SinkTo(5);
        // Half a unit up, 20 frames, and then a two-frame press: the player stays airborne with no
        // jump, so an air jump is refused.
        StandIn.Characters.Place(Local, Feet(Local) + Vector3.up * 0.5f);
        Frames(20);
        Local.input.jumpWasPressed = true;
        Frames(2);
        Assert.False(Local.data.isGrounded);
        Assert.True(Local.data.sinceJump > 1f);

        Local.input.jumpWasPressed = false;
        Plugin.MesaQuicksandStagesPerSecond.Value = 4f;
        Sink(0.5f);

        Assert.True(Local.data.isGrounded);
        Assert.True(MesaQuicksand.LocalStage >= 6);
    }

    private BoxCollider Wall()
    {
        // A 1 by 6 by 4 box on the Map layer, centred 1 right of and 3 above the feet. Its face is
        // half a unit away, its base at foot level, and the character looks toward it.
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.gameObject.layer = LayerMask.NameToLayer("Map");
        wall.size = new Vector3(1f, 6f, 4f);
        wall.transform.position = Feet(Local) + new Vector3(1f, 3f, 0f);
        Local.data.lookDirection_Flat = Vector3.right;
        return wall;
    }

    [Theory]
    [InlineData(9, true)]
    [InlineData(12, false)]
    public void A_wall_grab_is_refused_from_stage_10_to_19(int stage, bool grabs)
    {
        OnSand();
        Wall();
        SinkTo(stage);

        Local.refs.climbing.TryToStartWallClimb();

        Assert.Equal(grabs, Local.data.isClimbing);
    }

    [Fact]
    public void While_the_meter_is_above_0_a_held_wall_does_not_move_the_player_and_pushing_up_lowers_the_meter()
    {
        OnSand();
        Wall();
        SinkTo(3);
        // At 2 stages per second, 0.5 s of pushing up takes 3 to 2 without moving the feet. After
        // 1 s more the meter reaches 0 and climbing lifts the player.
        Plugin.MesaQuicksandClimbStagesPerSecond.Value = 2f;
        Local.refs.climbing.TryToStartWallClimb();
        Local.input.movementInput = new Vector2(0f, 1f);
        var start = Feet(Local).y;

        StandIn.Engine.Run(0.5f);
        Assert.Equal(start, Feet(Local).y);
        Assert.Equal(2, MesaQuicksand.LocalStage);

        StandIn.Engine.Run(1.5f);
        Assert.Equal(0, MesaQuicksand.LocalStage);
        Assert.True(Feet(Local).y > start + 0.3f);
    }

    /// <summary>Sinks to 20 and waits until the swallowed player is petrified.</summary>
    private void Bury()
    {
        // After reaching 20, four more seconds let the petrification reach 100.
        SinkTo(20);
        Sink(4f);
        Assert.Equal(100f, Local.data.petrifyAmount);
    }

    [Fact]
    public void At_20_the_player_is_buried_and_petrified_and_released_once_the_petrification_wears_off()
    {
        OnSand();
        Bury();
        var floor = Named("DontTouchTheGround_QuicksandFloor").GetComponent<BoxCollider>();
        // Buried at 20, the floor's top sits 1.65 + 1.4 below the sand's top.
        Assert.Equal(_map.GroundOf(Biome.BiomeType.Mesa).bounds.max.y - 1.65f - 1.4f, floor.bounds.max.y, 0.02f);

        // Lowering the petrification is enough for the player to be freed within two seconds, with
        // the meter at 0 and the floor gone.
        Local.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Petrify, 0.5f);
        Sink(2f);

        Assert.Equal(0, MesaQuicksand.LocalStage);
        Assert.Null(Named("DontTouchTheGround_QuicksandFloor"));
    }

    private RescueHook HookIn(Character holder) =>
        holder.refs.items.SpawnItemInHand(RunSettings.GRAPPLE_MODE_ITEM).GetComponent<RescueHook>();

    private void FireAtRock(RescueHook hook)
    {
        // Turns the camera toward the centre of the last Mesa rock so the fired hook hits it.
        var rock = _map.RocksOf(Biome.BiomeType.Mesa).Last();
        _map.Camera.transform.rotation = Quaternion.LookRotation(rock.bounds.center - _map.Camera.transform.position);
        hook.Fire();
    }

    [Fact]
    public void Ones_own_hook_hit_takes_the_relief_off_and_is_let_go_unless_that_frees_the_player()
    {
        OnSand();
        Plugin.MesaQuicksandPullRelief.Value = 5f;
        SinkTo(8);
        var hook = HookIn(Local);

        // The first hit takes the relief of 5, 8 to 3, and the hook lets go. The second hit takes
        // 3 to 0, which frees the player, so the hook keeps pulling.
        FireAtRock(hook);
        Assert.Equal(3, MesaQuicksand.LocalStage);
        Assert.False(hook.isPulling);

        FireAtRock(hook);
        Assert.Equal(0, MesaQuicksand.LocalStage);
        Assert.True(hook.isPulling);
    }

    [Theory]
    [InlineData(5f, false)]
    [InlineData(10f, true)]
    public void Another_players_hook_takes_the_relief_off_at_once_and_its_pull_is_refused_while_the_meter_stays_above_0(
        float relief, bool pulled)
    {
        OnSand();
        Plugin.MesaQuicksandPullRelief.Value = relief;
        SinkTo(8);
        var helper = Remote(5f);
        var hook = HookIn(helper);
        var start = Feet(Local);

        // The rescue call arrives on the helper's hook as if sent by the other player, naming the
        // local character's view.
        StandIn.Network.Deliver(hook.photonView.ViewID, "RPCA_RescueCharacter", PhotonNetwork.PlayerListOthers.Single(), Local.refs.view);
        // Relief 5 takes 8 to 3 and the pull is refused. Relief 10 takes it to 0, so the helper 5
        // units along +x drags the player more than 1 unit.
        Assert.Equal(pulled ? 0 : 3, MesaQuicksand.LocalStage);
        StandIn.Engine.Run(0.2f);

        Assert.Equal(pulled, Feet(Local).x > start.x + 1f);
    }

    [Fact]
    public void A_helpers_hand_in_reach_takes_the_relief_off_at_once_and_again_every_repeat_while_the_meter_holds_still()
    {
        OnSand();
        Plugin.MesaQuicksandPullRelief.Value = 5f;
        Plugin.MesaQuicksandHelpRepeatSeconds.Value = 1f;
        SinkTo(8);
        var helper = Remote(3f);
        // At 3 units the hand is out of reach: after 0.3 s the stage is still 8.
        helper.reachingFor = Local;
        Sink(0.3f);
        Assert.Equal(8, MesaQuicksand.LocalStage);

        // At 1 unit the hand reaches, and within two frames the relief takes 8 to 3.
        StandIn.Characters.Place(helper, Feet(Local) + new Vector3(1f, 0f, 0f));
        Plugin.MesaQuicksandStagesPerSecond.Value = 5f;
        var start = Feet(Local);
        Frames(2);
        Assert.Equal(3, MesaQuicksand.LocalStage);
        // Although the rate is now 5 per second, the meter holds at 3 and the feet stay put while
        // helped.
        Sink(0.9f);
        Assert.Equal(3, MesaQuicksand.LocalStage);
        Assert.Equal(start.x, Feet(Local).x);

        // About 1.2 s after the first relief, past the 1 s repeat, a second relief takes 3 to 0
        // and the hand pulls toward +x.
        Sink(0.3f);
        Assert.Equal(0, MesaQuicksand.LocalStage);
        Assert.True(Feet(Local).x > start.x);
    }

    [Fact]
    public void A_tornado_empties_the_meter()
    {
        OnSand();
        SinkTo(8);

        // A tornado at the feet empties the meter within two frames.
        new GameObject("Tornado").AddComponent<Tornado>().transform.position = Feet(Local);
        Frames(2);

        Assert.Equal(0, MesaQuicksand.LocalStage);
    }

    [Fact]
    public void Nothing_helps_a_buried_player()
    {
        OnSand();
        Bury();
        var helper = Remote(1f);
        var start = Feet(Local);

        var own = HookIn(Local);
        FireAtRock(own);
        Assert.False(own.isPulling);
        StandIn.Network.Deliver(HookIn(helper).photonView.ViewID, "RPCA_RescueCharacter", PhotonNetwork.PlayerListOthers.Single(), Local.refs.view);
        helper.reachingFor = Local;
        new GameObject("Tornado").AddComponent<Tornado>().transform.position = start + Vector3.forward * 3f;
        Local.input.jumpWasPressed = true;
        // Own hook, the helper's hook, a reaching hand, a tornado 3 ahead and a held jump all run
        // for 0.5 s. Afterwards the stage stays 20, there is no jump, and x is unchanged to three
        // places.
        StandIn.Engine.Run(0.5f);

        Assert.Equal(20, MesaQuicksand.LocalStage);
        Assert.True(Local.data.sinceJump > 0.5f);
        Assert.Equal(start.x, Feet(Local).x, 3);
    }
}
