/*
 * GROUNDLESS mode: the ground hidden as ghosts, the Caldera's rocks, path and lava, the pedestals,
 * the shelves under the player and the abyss, each driven as the game drives it.
 */
using System.Collections.Generic;
using System.Linq;
using DontTouchTheGround.HotGround;
using DontTouchTheGround.Network;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace DontTouchTheGround.Tests;

public class GroundlessTests : HostTest
{
    /// <summary>Loads the plug-in and a map, and checks the GROUNDLESS row as a player does.</summary>
    private static StandIn.BuiltMap Start(Biome.BiomeType biome, StandIn.MapOptions? options = null)
    {
        StartPlugin();
        Plugin.GroundlessAvailable.Value = true;
        // Landmarks are on by default because the Caldera, pedestal and campfire tests need
        // statues and campfires.
        var map = StandIn.MapBuilder.Build(biome, options ?? new StandIn.MapOptions { Landmarks = true });
        DontTouchTheGroundNetwork.RequestSetGroundless(true);
        return map;
    }

    /// <summary>
    /// Rounding to three decimals lets float positions and sizes be compared as exact tuples.
    /// </summary>
    private static float R(float value) => System.MathF.Round(value, 3);

    /// <summary>
    /// Hidden ground keeps its colliders. Only the MeshRenderer is disabled, so "shown" reads the
    /// renderer alone.
    /// </summary>
    private static bool Shown(Component c) => c.GetComponent<MeshRenderer>().enabled;

    /// <summary>
    /// FindObjectsByType without an inactive option returns only active objects, so destroyed or
    /// deactivated leftovers are not counted.
    /// </summary>
    private static T[] Named<T>(string prefix) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.name.StartsWith(prefix)).ToArray();

    /// <summary>
    /// A 1 m box with a Rigidbody that falls under physics, used for items, mobs and abyss bodies.
    /// </summary>
    private static Rigidbody Body(string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = Vector3.one;
        return go.AddComponent<Rigidbody>();
    }

    [Fact]
    public void Two_seconds_after_the_player_appears_the_ground_and_water_hide_until_switched_off_or_a_new_map()
    {
        var map = Start(Biome.BiomeType.Shore, new StandIn.MapOptions { Landmarks = true, Void = true });
        var grounds = map.Grounds.Append(map.VoidGround).ToArray();
        // The hiding happens between 1.9 s and 2.1 s after the player appears.
        StandIn.Engine.Run(1.9f);
        Assert.True(Shown(map.Grounds[0]));
        StandIn.Engine.Run(0.2f);

        Assert.All(grounds, g => Assert.False(Shown(g)));
        // Each hidden ground still has at least one enabled collider, so other bodies can keep
        // standing on it.
        Assert.All(grounds, g => Assert.Contains(g.GetComponents<Collider>(), c => c.enabled));
        // Rocks are not hidden.
        Assert.True(Shown(map.Rocks[0][0]));
        Assert.False(map.Pool.gameObject.activeSelf);
        Assert.False(Shown(map.Sea));
        // Water is handled differently: the pool object is deactivated, while the sea has both its
        // renderer and its own enabled flag turned off.
        Assert.False(map.Sea.enabled);

        DontTouchTheGroundNetwork.RequestSetGroundless(false);
        Frames();
        Assert.All(grounds, g => Assert.True(Shown(g)));
        Assert.True(map.Pool.gameObject.activeSelf);
        Assert.True(Shown(map.Sea) && map.Sea.enabled);
        // Switching off brings everything back and leaves no object the mod created.
        Assert.Empty(Named<Transform>("DontTouchTheGround_"));

        DontTouchTheGroundNetwork.RequestSetGroundless(true);
        // Switching on again on a map the player is already on hides the ground within two frames,
        // with no two-second wait.
        Frames(2);
        Assert.False(Shown(map.Grounds[0]));

        // The new map's player, where the old ground was, stands on the new ground until it hides too.
        var next = StandIn.MapBuilder.Build(Biome.BiomeType.Shore);
        next.Local.refs.movement.checkGroundEachStep = true;
        Frames();
        // A new map removes the old map's created objects at once.
        Assert.Empty(Named<Transform>("DontTouchTheGround_"));
        StandIn.Engine.Run(1.9f);
        // On the new map the player stands on the new ground for 1.9 s, then loses it once it
        // hides.
        Assert.True(Shown(next.Grounds[0]) && next.Local.data.isGrounded);
        StandIn.Engine.Run(0.2f);
        Assert.False(Shown(next.Grounds[0]) || next.Local.data.isGrounded);
    }

    [Fact]
    public void Players_and_items_fall_through_the_hidden_ground_while_zombies_bots_and_mobs_stand_on_it()
    {
        var map = Start(Biome.BiomeType.Shore);
        var item = Body("Apple", new Vector3(10f, 0.5f, 10f));
        item.gameObject.AddComponent<Item>();
        var mob = Body("Scorpion", new Vector3(-10f, 0.5f, 10f));
        mob.gameObject.AddComponent<Mob>();
        var zombie = StandIn.Characters.Spawn(new Vector3(5f, 0f, -20f), false);
        zombie.isZombie = true;
        var bot = StandIn.Characters.Spawn(new Vector3(-5f, 0f, -20f), false);
        bot.isBot = true;
        foreach (var c in new[] { map.Local, zombie, bot }) c.refs.movement.checkGroundEachStep = true;
        StandIn.Engine.Run(1f);
        Assert.True(map.Local.data.isGrounded);
        // At 1 s the player still stands. By 3 s the hiding at 2 s has taken effect.
        StandIn.Engine.Run(2f);

        Assert.True(item.position.y < -1f);
        // The item falls below -1 while the mob stays at its starting height of 0.5.
        Assert.Equal(0.5f, mob.position.y, 3);
        Assert.False(map.Local.data.isGrounded);
        Assert.True(zombie.data.isGrounded && bot.data.isGrounded);
        // The local player's ragdoll is set to ignore collisions with the ground collider, while
        // the zombie's is not. That is how players fall but zombies and bots still stand.
        Assert.True(Physics.GetIgnoreCollision(map.Local.refs.ragdoll.colliderList[0], map.Grounds[0]));
        Assert.False(Physics.GetIgnoreCollision(zombie.refs.ragdoll.colliderList[0], map.Grounds[0]));
        var other = HelperFunctions.LineCheck(new Vector3(0f, 5f, 0f), new Vector3(0f, -5f, 0f), HelperFunctions.LayerType.TerrainMap);
        // A LineCheck made outside the player's climbing and hook code still hits the hidden
        // ground.
        Assert.Same(map.Grounds[0], other.collider);
    }

    [Fact]
    public void The_players_wall_grab_wall_sampling_and_hook_aim_look_through_the_hidden_ground()
    {
        var map = Start(Biome.BiomeType.Shore);
        var local = map.Local;
        // Climbing the ground's edge when it goes: the next wall sample finds nothing.
        StandIn.Characters.Place(local, new Vector3(-40.5f, -1.9f, 0f));
        local.data.lookDirection_Flat = Vector3.right;
        local.refs.climbing.TryToStartWallClimb();
        Assert.True(local.data.isClimbing);
        StandIn.Engine.Run(2.1f);
        // Once the ground hides at 2 s, the next wall sample finds nothing and the climb ends. A
        // new attempt fails as well.
        Assert.False(local.data.isClimbing);
        local.refs.climbing.TryToStartWallClimb();
        Assert.False(local.data.isClimbing);

        // Under the ground, the hook aimed up at a rock on it passes the ground.
        StandIn.Characters.Place(local, new Vector3(15f, -8f, 0f));
        var hook = local.refs.items.SpawnItemInHand(RunSettings.GRAPPLE_MODE_ITEM).GetComponent<RescueHook>();
        // The player is 8 m under the ground and the camera is pitched straight up, with -90
        // degrees about x.
        map.Camera.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        Frames();
        hook.Fire();
        Assert.True(hook.isPulling);
        // The expected hit height of 0 is the level the rock stands at above the player, so the
        // aim went through the ground.
        Assert.Equal(0f, hook.hitPoint.y, 3);
    }

    [Fact]
    public void In_the_Caldera_low_rocks_go_a_path_of_rocks_leads_to_the_campfire_and_the_lava_runs_on()
    {
        var map = Start(Biome.BiomeType.Volcano);
        var rocks = map.RocksOf(Biome.BiomeType.Volcano);
        // Rocks whose top is at or below rocks[1]'s top are dropped. Raising rocks[0] by 0.5 puts
        // its top above that limit, so only it stays enabled and shown.
        Plugin.GroundlessLavaRockTop.Value = rocks[1].bounds.max.y;
        rocks[0].transform.position += Vector3.up * 0.5f;
        Plugin.GroundlessPathStartX.Value = 0f;
        Plugin.GroundlessPathStartY.Value = 0f;
        Plugin.GroundlessPathStartZ.Value = -50f;
        Plugin.GroundlessStepSpacing.Value = 10f;
        Plugin.GroundlessStepRockSize.Value = 3f;
        Plugin.GroundlessCampfireRockSize.Value = 6f;
        Plugin.GroundlessCampfireRingRadius.Value = 5f;
        Plugin.GroundlessLavaEndZ.Value = 1200f;
        StandIn.Engine.Run(2.1f);

        Assert.True(rocks[0].enabled && Shown(rocks[0]));
        Assert.All(rocks.Skip(1), r => Assert.False(r.enabled || Shown(r)));

        var fire = map.Campfires[3].transform.position;
        var steps = Named<MeshCollider>("DontTouchTheGround_StepRock").Select(c => c.bounds).ToList();
        // Four path steps plus one rock under the campfire plus six ring rocks give eleven step
        // rocks.
        Assert.Equal(4 + 1 + 6, steps.Count);
        // Steps more than 6 m before the fire along z belong to the path. Everything else is the
        // fire rock or the ring.
        var path = steps.Where(b => b.center.z < fire.z - 6f).OrderBy(b => b.center.z).ToList();
        // With 10 m spacing, the four path steps sit 40, 30, 20 and 10 m before campfire 3 along
        // z.
        Assert.Equal(new[] { -40f, -30f, -20f, -10f }, path.Select(b => R(b.center.z - fire.z)));
        // Each path step's top is level with the fire's height, and each step is 1 m thick.
        Assert.All(path, b => Assert.Equal((R(fire.y), 1f), (R(b.max.y), R(b.size.y))));
        float Flat(Bounds b) => new Vector3(b.center.x - fire.x, 0f, b.center.z - fire.z).magnitude;
        var under = steps.Single(b => Flat(b) < 0.01f);
        // The rock under the fire has its top 0.05 below the fire and is 2 m thick.
        Assert.Equal((R(fire.y - 0.05f), 2f), (R(under.max.y), R(under.size.y)));
        var ring = steps.Where(b => b.center.z > fire.z - 6f && Flat(b) > 0.01f).ToList();
        Assert.Equal(6, ring.Count);
        Assert.All(ring, b => Assert.Equal(5f, Flat(b), 3));
        // The six ring rocks sit 5 m from the fire, the ring radius, with tops 0.5 below it.
        Assert.All(ring, b => Assert.Equal(fire.y - 0.5f, b.max.y, 3));

        var lava = Named<MeshRenderer>("DontTouchTheGround_LavaExtension").Single().bounds;
        Assert.Equal(1000f - 5f, lava.min.z, 2);
        // The lava extension starts at z 995 and reaches the configured end of 1200.
        Assert.Equal(1200f, lava.max.z, 2);
    }

    [Fact]
    public void Every_respawn_chest_scout_statue_and_amulet_statue_gets_a_pedestal_under_it()
    {
        var map = Start(Biome.BiomeType.Alpine);
        StandIn.Engine.Run(2.1f);

        var pedestals = Named<BoxCollider>("DontTouchTheGround_StatuePedestal");
        // One pedestal for each of the map's three statues.
        Assert.Equal(3, pedestals.Length);
        foreach (var statue in map.Statues)
        {
            var shape = statue.GetComponentInChildren<MeshRenderer>().bounds;
            // Each pedestal is matched to its statue by shared parent and equal centre x.
            var pedestal = pedestals.Single(p => p.transform.parent == statue.parent && Mathf.Abs(p.bounds.center.x - shape.center.x) < 0.01f).bounds;
            Assert.Equal(shape.min.y, pedestal.max.y, 3);
            Assert.Equal(shape.center.z, pedestal.center.z, 3);
            // A pedestal's top meets the statue mesh's bottom. Its width is the larger footprint
            // side plus 1.2 and its height is 2.5, so a 2 by 3 statue gets a pedestal 4.2 wide.
            Assert.Equal((R(Mathf.Max(shape.size.x, shape.size.z) + 1.2f), 2.5f), (R(pedestal.size.x), R(pedestal.size.y)));
        }
    }

    /// <summary>
    /// Shelves are the mod's box colliders named ShelfShroomSpawn.
    /// </summary>
    private static BoxCollider[] Shelves() => Named<BoxCollider>("ShelfShroomSpawn");

    /// <summary>Where a shelf's top goes on flat ground: just below the lower foot.</summary>
    private static float Floor(Character c) => c.GetBodypartRig(BodypartType.Foot_L).position.y - 0.05f;

    [Fact]
    public void A_shelf_appears_under_the_player_as_the_beach_pass_out_starts()
    {
        var map = Start(Biome.BiomeType.Shore);
        Frames();

        // The shelf is made the moment the beach pass-out starts, with no frame run in between.
        map.Local.StartPassedOutOnTheBeach();

        var shelf = Shelves().Single().bounds;
        var hip = map.Local.GetBodypartRig(BodypartType.Hip).position;
        Assert.Equal(Floor(map.Local), shelf.max.y, 3);
        // It is centred under the hip in x and z.
        Assert.Equal((R(hip.x), R(hip.z)), (R(shelf.center.x), R(shelf.center.z)));
        // Once the ground hides, the player stands on the shelf.
        map.Local.refs.movement.checkGroundEachStep = true;
        StandIn.Engine.Run(2.1f);
        Assert.False(Shown(map.Grounds[0]));
        // After the ground hides at 2 s, the player stands on the shelf.
        Assert.True(map.Local.data.isGrounded);
    }

    [Theory]
    [InlineData("revive")]
    [InlineData("checkpoint")]
    [InlineData("segment jump")]
    public void A_shelf_appears_under_the_player_0_6_s_after_a_revive_a_checkpoint_or_a_segment_jump(string what)
    {
        var map = Start(Biome.BiomeType.Shore);
        Frames();
        map.Local.data.isGrounded = true;

        if (what == "revive") map.Local.RPCA_ReviveAtPosition(map.LocalFeet);
        else if (what == "checkpoint") Assert.True(map.Local.TryCheckpoint());
        else map.Map.JumpToSegmentLogic(Segment.Beach);

        StandIn.Engine.Run(0.55f);
        // No shelf at 0.55 s and one at 0.65 s puts the delay at about 0.6 s for all three
        // triggers.
        Assert.Empty(Shelves());
        StandIn.Engine.Run(0.1f);
        Assert.Equal(Floor(map.Local), Shelves().Single().bounds.max.y, 3);
    }

    [Fact]
    public void A_shelf_waits_out_a_warp_up_to_5_s_and_none_comes_for_a_failed_checkpoint_or_a_dead_player()
    {
        var map = Start(Biome.BiomeType.Shore);
        Frames();
        map.Local.data.isGrounded = false;
        // A checkpoint attempted in the air fails and brings no shelf.
        Assert.False(map.Local.TryCheckpoint());
        map.Local.data.dead = true;
        // A segment jump while dead brings no shelf, even after a full second.
        map.Map.JumpToSegmentLogic(Segment.Beach);
        StandIn.Engine.Run(1f);
        Assert.Empty(Shelves());
        map.Local.data.dead = false;

        map.Local.warping = true;
        map.Map.JumpToSegmentLogic(Segment.Beach);
        // While warping, the shelf is held back. It appears on the first frame after warping ends.
        StandIn.Engine.Run(2f);
        Assert.Empty(Shelves());
        map.Local.warping = false;
        Frames();
        Assert.Single(Shelves());

        map.Local.warping = true;
        map.Map.JumpToSegmentLogic(Segment.Beach);
        // If warping never ends, the wait is cut off after 5 s: still one shelf at 4.9 s, two at
        // 5.1 s.
        StandIn.Engine.Run(4.9f);
        Assert.Single(Shelves());
        StandIn.Engine.Run(0.2f);
        Assert.Equal(2, Shelves().Length);
    }

    [Theory]
    [InlineData(false, 0f)]
    [InlineData(true, -200f)]
    public void A_player_who_falls_AbyssDepth_below_the_lowest_spawn_point_is_petrified_and_dies_once(bool voidActive, float lowest)
    {
        var map = Start(Biome.BiomeType.Shore, new StandIn.MapOptions { Void = true, VoidActive = voidActive });
        // With a depth of 50, the death line is 50 below the lowest spawn point. That is -50 with
        // the void inactive and -250 with it active.
        Plugin.GroundlessAbyssDepth.Value = 50f;
        var local = map.Local;
        // 49 below the lowest point is still above the line.
        StandIn.Characters.Place(local, new Vector3(0f, lowest - 49f, 0f));
        Frames();
        Assert.False(local.data.dead);

        StandIn.Characters.Place(local, new Vector3(0f, lowest - 52f, 0f));
        Frames();
        Assert.True(local.data.dead);
        // Crossing the line kills the player with petrification at 100.
        Assert.Equal(100f, local.data.petrifyAmount, 3);
        local.RPCA_ReviveAtPosition(new Vector3(0f, lowest - 60f, 0f));
        Frames();
        // A revive below the line does not kill again straight away.
        Assert.False(local.data.dead);

        StandIn.Characters.Place(local, new Vector3(0f, lowest - 40f, 0f));
        Frames();
        // Rising above the line and falling back below it kills again, so a player dies once per
        // descent.
        StandIn.Characters.Place(local, new Vector3(0f, lowest - 60f, 0f));
        Frames();
        Assert.True(local.data.dead);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Once_a_second_bodies_and_items_in_the_abyss_are_destroyed_networked_ones_by_whoever_may(bool master)
    {
        var map = Start(Biome.BiomeType.Shore);
        StandIn.Network.AddRemotePlayer(3);
        if (!master) StandIn.Network.SetGuest();
        // Owners are no PhotonView, actor 1 (the local player), 0 (the room) and 3 (the remote
        // player).
        var owners = new Dictionary<string, int?> { ["loose"] = null, ["mine"] = 1, ["room"] = 0, ["theirs"] = 3 };
        var bodies = owners.ToDictionary(o => o.Key, o =>
        {
            var body = Body(o.Key, new Vector3(0f, -150f, 0f));
            if (o.Value is int owner) body.gameObject.AddComponent<PhotonView>().OwnerActorNr = owner;
            return body;
        });
        var fallen = StandIn.Characters.Spawn(new Vector3(5f, -150f, 0f), false);
        Frames();

        var gone = bodies.Where(b => b.Value == null).Select(b => b.Key).OrderBy(k => k);
        // A master removes loose, own and room objects. A guest removes only loose and own ones.
        // Other players' objects are left alone in both cases.
        Assert.Equal(master ? new[] { "loose", "mine", "room" } : new[] { "loose", "mine" }, gone);
        // A character fallen as deep is not destroyed.
        Assert.False(fallen.GetBodypartRig(BodypartType.Hip) == null);

        var late = Body("late", new Vector3(0f, -150f, 0f));
        Frames(30);
        // A body added just after a sweep survives half a second and is gone 0.6 s later, which
        // matches one sweep per second.
        Assert.False(late == null);
        StandIn.Engine.Run(0.6f);
        Assert.True(late == null);
    }
}
