/*
 * The Roots, Tropics, Gloom and Citadel gimmicks, each on a map of its biome with the local
 * character there: the spore lake, the zombie warp, the infection, the Roots wind, the Tropics
 * rain, the Gloom weight and frogs, and the Citadel's drowsy ring.
 */
using System.Linq;
using DontTouchTheGround.HotGround;
using DontTouchTheGround.Network;
using UnityEngine;
using Xunit;

namespace DontTouchTheGround.Tests;

public class RootsGloomCitadelTests : HostTest
{
    /// <summary>Starts the plug-in on a map of the biome (readied by the host) with the challenge on.</summary>
    private static StandIn.BuiltMap Start(Biome.BiomeType biome, StandIn.MapOptions options = null, System.Action<StandIn.BuiltMap> ready = null)
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(biome, options);
        // The callback runs before the challenge is switched on, so any change it makes to the map
        // is already in place when the challenge starts.
        ready?.Invoke(map);
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        // Two frames give the gated patches time to apply, since StartTests shows they only arrive
        // at the frame after the switch.
        Frames(2);
        return map;
    }

    /// <summary>The ragdoll moves under forces, as the game's does when not held in pose.</summary>
    private static void Loose(Character character, bool loose = true)
    {
        // A non-kinematic part responds to forces. Tests free the ragdoll before measuring a push
        // and call this with false to pin it again.
        foreach (var part in character.refs.ragdoll.partList) part.Rig.isKinematic = !loose;
    }

    private static float Status(Character character, CharacterAfflictions.STATUSTYPE type) =>
        character.refs.afflictions.GetCurrentStatus(type);

    [Fact]
    public void The_spore_lake_floods_the_lowest_Roots_ground_gives_spores_and_floats_the_player()
    {
        var map = Start(Biome.BiomeType.Roots);
        // Single also asserts that exactly one water zone exists.
        var zone = Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None).Single();
        Assert.Equal("DontTouchTheGround_SporeLake", zone.name);
        float bottom = map.GroundOf(Biome.BiomeType.Roots).bounds.min.y;
        // The lake's surface is the lowest point of the Roots ground plus the configured depth,
        // and the water plane sits on that surface.
        Assert.Equal(bottom + Plugin.RootsLakeDepth.Value, zone.zoneBounds.max.y, 3);
        Assert.Equal(zone.zoneBounds.max.y, zone.waterPlane.transform.position.y, 3);

        StandIn.Characters.Place(map.Local, map.LocalFeet + Vector3.up * 10f);
        Loose(map.Local);
        float before = map.Local.Center.y, spores = Status(map.Local, CharacterAfflictions.STATUSTYPE.Spores);
        StandIn.Engine.Run(1f);
        // Over one second the spores gained must come within 25% of the per-second setting.
        Assert.InRange(Status(map.Local, CharacterAfflictions.STATUSTYPE.Spores) - spores, Plugin.RootsLakeSporesPerSecond.Value * 0.75f, Plugin.RootsLakeSporesPerSecond.Value * 1.25f);
        // The player has been freed, yet must still end higher than it started, so the lake floats
        // the player.
        Assert.True(map.Local.Center.y > before);
    }

    [Fact]
    public void The_spore_lake_is_rebuilt_on_a_depth_change_and_removed_at_0_and_when_switched_off()
    {
        var map = Start(Biome.BiomeType.Roots);
        float bottom = map.GroundOf(Biome.BiomeType.Roots).bounds.min.y;

        // Within two frames of a depth change, the lake is rebuilt at the new height.
        Plugin.RootsLakeDepth.Value = 5f;
        Frames(2);
        Assert.Equal(bottom + 5f, Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None).Single().zoneBounds.max.y, 3);
        // Setting the depth to 0 removes the lake completely.
        Plugin.RootsLakeDepth.Value = 0f;
        Frames(2);
        Assert.Empty(Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None));

        // The lake is built again first, so that switching the challenge off has something to
        // remove.
        Plugin.RootsLakeDepth.Value = 5f;
        Frames(2);
        DontTouchTheGroundNetwork.RequestSetEnabled(false);
        Frames(2);
        Assert.Empty(Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None));
    }

    /// <summary>A mushroom zombie (a room object the master runs) standing at feet.</summary>
    private static MushroomZombie Zombie(Vector3 feet)
    {
        var body = StandIn.Characters.Spawn(feet, false);
        // The zombie flag and the owner number of 0 together make this spawned body behave as a
        // room-owned zombie.
        body.isZombie = true;
        body.photonView.OwnerActorNr = 0;
        var zombie = body.gameObject.AddComponent<MushroomZombie>();
        zombie.character = body;
        return zombie;
    }

    [Fact]
    public void A_lone_zombie_warps_toward_the_nearest_player_once_per_cooldown_on_every_client()
    {
        var map = Start(Biome.BiomeType.Roots);
        StandIn.Network.SetMaster();
        var zombie = Zombie(map.LocalFeet + new Vector3(55f, 0f, 55f));
        // An offset of 55 m on x and 55 m on z puts the zombie about 77.8 m from the player.
        float far = Vector3.Distance(zombie.character.Center, map.Local.Center);

        StandIn.Engine.Run(0.6f);
        float near = Vector3.Distance(zombie.character.Center, map.Local.Center);
        // One warp step of 30 m should leave about 47.8 m, and the test allows 1 m of slack either
        // way.
        Assert.InRange(near, far - 31f, far - 29f);
        Assert.Equal(map.Local, zombie.currentTarget);
        // Exactly one warp RPC is sent, and it goes to all clients so every client moves the
        // zombie.
        Assert.Single(StandIn.Network.Outbox, m => m.Method == "WarpPlayerRPC" && m.Target == Photon.Pun.RpcTarget.All);

        // With the zombie put back to Idle, only the cooldown can hold off a second warp.
        zombie.currentState = MushroomZombie.State.Idle;
        StandIn.Engine.Run(Plugin.RootsZombieWarpCooldown.Value - 1f);
        // One second short of the cooldown, the zombie has not moved.
        Assert.Equal(near, Vector3.Distance(zombie.character.Center, map.Local.Center), 3);
        StandIn.Engine.Run(1.5f);
        // Once past the cooldown, the zombie warps closer by more than 1 m.
        Assert.True(Vector3.Distance(zombie.character.Center, map.Local.Center) < near - 1f);
    }

    [Theory]
    [InlineData(35f, 0f, 30f)]
    [InlineData(55f, 20f, 2f)]
    public void A_zombie_warp_step_is_at_most_30_m_40_m_downhill_and_stops_ZombieWarpMinDistance_short(float away, float above, float minDistance)
    {
        var map = Start(Biome.BiomeType.Roots);
        Plugin.RootsZombieWarpMinDistance.Value = minDistance;
        var zombie = Zombie(map.LocalFeet + new Vector3(away, above, away));
        var from = zombie.character.Center;
        var line = map.Local.Center - from;
        // The step is capped at 40 m when the zombie is above the player (downhill) and at 30 m
        // otherwise, and it stops minDistance short of the player. In the first case the offset is
        // 35, 0, 35, giving a line of about 49.5 m, so the step is min(30, 19.5) = 19.5. In the
        // second case the offset is 55, 20, 55, giving a line of about 80.3 m, so the step is
        // min(40, 78.3) = 40.
        float step = Mathf.Min(above > 0f ? 40f : 30f, line.magnitude - minDistance);

        StandIn.Engine.Run(0.6f);
        var moved = zombie.character.Center - from;
        // Only the horizontal movement is compared, so the expected step is scaled by the
        // horizontal share of the line. In the second case that gives about 40 × 77.8 / 80.3 ≈
        // 38.7 m.
        float flat = step * new Vector2(line.x, line.z).magnitude / line.magnitude;
        Assert.InRange(new Vector2(moved.x, moved.z).magnitude, flat - 0.5f, flat + 0.5f);
    }

    /// <summary>A solid prop (not ground, not rock) of that size, its top centre at top, under the segment.</summary>
    private static BoxCollider Prop(StandIn.BuiltMap map, int segment, string name, Vector3 top, Vector3 size)
    {
        var prop = new GameObject(name);
        prop.transform.SetParent(map.Segments[segment].segmentParent.transform, false);
        // The box is centred half its height below the given top, so its upper face lies exactly
        // at top.
        prop.transform.position = top - new Vector3(0f, size.y / 2f, 0f);
        var box = prop.AddComponent<BoxCollider>();
        box.size = size;
        // The material is named "M_" plus the prop name so a test can check later that the
        // original material has been restored.
        var look = new Material(Shader.Find("W/Peak_Rock")) { name = "M_" + name };
        look.SetColor("_Color", Color.white);
        prop.AddComponent<MeshRenderer>().sharedMaterial = look;
        return box;
    }

    [Fact]
    public void A_Roots_mushroom_stood_on_gets_infected_for_every_client_gives_spores_and_recovers_unused()
    {
        var map = Start(Biome.BiomeType.Roots);
        // A remote player joins so that the master's levels broadcast has a client to reach.
        StandIn.Network.AddRemotePlayer(2);
        StandIn.Network.SetMaster();
        var top = map.LocalFeet + new Vector3(10f, 2f, 0f);
        var mushroom = Prop(map, 1, "Mushroom", top, new Vector3(3f, 2f, 3f));
        // With one second to infect and one second to cure, the two-second run fully infects the
        // mushroom.
        Plugin.RootsInfectSeconds.Value = 1f;
        Plugin.RootsCureSeconds.Value = 1f;
        Plugin.RootsInfectionEnabled.Value = true;
        var look = mushroom.GetComponent<MeshRenderer>();
        StandIn.Characters.Place(map.Local, top);
        // The player must count as grounded for standing on the mushroom to register.
        map.Local.data.isGrounded = true;

        StandIn.Engine.Run(2f);
        // The last levels broadcast must hold a single level, for the one mushroom the player
        // stands on.
        var sent = StandIn.Network.Outbox.Last(m => m.Method == "DTTG_RootsLevels");
        Assert.Equal(new[] { 110 }, (int[])sent.Args[1]);
        Assert.StartsWith("DontTouchTheGround_Infected_", look.sharedMaterial.name);
        // While infected, the mushroom carries a collision modifier that gives spores.
        Assert.Equal(CharacterAfflictions.STATUSTYPE.Spores, mushroom.GetComponent<CollisionModifier>().statusType);
        float spores = Status(map.Local, CharacterAfflictions.STATUSTYPE.Spores);
        StandIn.Engine.Run(1f);
        Assert.True(Status(map.Local, CharacterAfflictions.STATUSTYPE.Spores) > spores);

        // Once the player steps off, an unused mushroom gets back its own material and loses the
        // modifier within six seconds.
        StandIn.Characters.Place(map.Local, map.LocalFeet);
        StandIn.Engine.Run(6f);
        Assert.Equal("M_Mushroom", look.sharedMaterial.name);
        Assert.Null(mushroom.GetComponent<CollisionModifier>());
    }

    [Fact]
    public void A_guest_reports_the_mushroom_it_stands_on_to_the_master_and_tints_it_by_the_masters_levels()
    {
        var map = Start(Biome.BiomeType.Roots);
        var master = StandIn.Network.AddRemotePlayer(2);
        // Here the local client is a guest, and remote actor 2 is the master.
        StandIn.Network.SetGuest(2);
        var top = map.LocalFeet + new Vector3(10f, 2f, 0f);
        var mushroom = Prop(map, 1, "Mushroom", top, new Vector3(3f, 2f, 3f));
        Plugin.RootsInfectionEnabled.Value = true;
        StandIn.Characters.Place(map.Local, top);
        map.Local.data.isGrounded = true;

        StandIn.Engine.Run(1f);
        var report = StandIn.Network.Outbox.First(m => m.Method == "DTTG_RootsContact");
        // A guest sends its contact report only to the master.
        Assert.Equal(Photon.Pun.RpcTarget.MasterClient, report.Target);
        int view = map.GameUtils.GetComponent<Photon.Pun.PhotonView>().ViewID;
        // This stands in for the master's reply, with the level for the mushroom id that the guest
        // reported.
        StandIn.Network.Deliver(view, "DTTG_RootsLevels", master, new[] { (int)report.Args[0] }, new[] { 110 });
        StandIn.Engine.Run(3.5f);
        var tint = mushroom.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color");
        // The tint follows the poison colour of the afflictions, and the spore modifier is added
        // because of the master's levels alone.
        Assert.Equal(map.Local.refs.afflictions.colorPoison.g, tint.g, 3);
        Assert.Equal(map.Local.refs.afflictions.colorPoison.r, tint.r, 3);
        Assert.NotNull(mushroom.GetComponent<CollisionModifier>());

        // An empty levels message from the master cures the mushroom on the guest.
        StandIn.Network.Deliver(view, "DTTG_RootsLevels", master, new int[0], new int[0]);
        StandIn.Engine.Run(3.5f);
        Assert.Equal("M_Mushroom", mushroom.GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Null(mushroom.GetComponent<CollisionModifier>());
    }

    [Theory]
    [InlineData(false, 1.5f)]
    [InlineData(true, 3f)]
    public void The_Roots_wind_pushes_the_player_times_WindMultiplier_and_WindHookMultiplier_on_their_own_hook(bool hooked, float times)
    {
        var map = Start(Biome.BiomeType.Roots);
        // A depth of 0 means there is no spore lake, so only the wind acts on the player.
        Plugin.RootsLakeDepth.Value = 0f;
        Plugin.RootsWindMultiplier.Value = 1.5f;
        Plugin.RootsWindHookMultiplier.Value = 2f;
        var hook = map.Local.refs.items.SpawnItemInHand(RunSettings.GRAPPLE_MODE_ITEM).GetComponent<RescueHook>();
        if (hooked)
        {
            // The camera is aimed at the last Roots rock so the hook fired along the view catches
            // it and starts pulling.
            var rock = map.RocksOf(Biome.BiomeType.Roots).Last();
            map.Camera.transform.rotation = Quaternion.LookRotation(rock.bounds.center - map.Camera.transform.position);
            hook.Fire();
            Assert.True(hook.isPulling);
        }
        Frames(2);
        Loose(map.Local);

        StandIn.Engine.Run(0.2f);
        var wind = RootsWind.instance.windZone;
        // After 0.2 s, the expected forward speed is windForce × 0.2 × times. Times is 1.5 without
        // the hook and 1.5 × 2 = 3 on the player's own pulling hook.
        Assert.Equal(wind.windForce * 0.2f * times, map.Local.GetBodypartRig(BodypartType.Torso).linearVelocity.z, 2);
    }

    [Fact]
    public void Tropics_rain_pushes_the_unsheltered_player_down_ramping_up_over_two_seconds()
    {
        var map = Start(Biome.BiomeType.Tropics);
        var zone = Object.FindObjectsByType<WindChillZone>(FindObjectsSortMode.None).Single();
        StandIn.Characters.Place(map.Local, map.LocalFeet + Vector3.up * 5f);
        map.Local.data.isGrounded = true;
        var foot = map.Local.GetBodypartRig(BodypartType.Foot_L);
        float Push()
        {
            // Each sample frees the ragdoll for one 0.02 s step, reads the foot's downward speed,
            // then pins the ragdoll and puts it back 5 m up, so every sample starts from the same
            // place.
            Loose(map.Local);
            StandIn.Engine.Step(0.02f);
            float down = -foot.linearVelocity.y;
            Loose(map.Local, false);
            StandIn.Characters.Place(map.Local, map.LocalFeet + Vector3.up * 5f);
            return down;
        }

        // This runs until the rain zone has been active for exactly one second.
        StandIn.Engine.Run(1f - zone.hasBeenActiveFor);
        float rising = Push();
        StandIn.Engine.Run(1.5f);
        float full = Push();
        Assert.True(full > 0f);
        // At one second the push is half of the full push, which fits a linear ramp that reaches
        // full strength at two seconds. The second sample is taken after more than 2.5 s.
        Assert.Equal(0.5f, rising / full, 1);

        // With the player factor at zero, the rain no longer pushes the player at all.
        zone.windPlayerFactor = 0f;
        Assert.Equal(0f, Push());
    }

    /// <summary>A Gloom map whose fog makes the player fully heavy in 1 s and light again in 1 s.</summary>
    private static StandIn.BuiltMap Gloom()
    {
        var map = Start(Biome.BiomeType.Gloom);
        // These short times let a 1.2 s run reach full weight, or full recovery.
        Plugin.GloomHeavySeconds.Value = 1f;
        Plugin.GloomRecoverSeconds.Value = 1f;
        return map;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void In_the_Gloom_fog_the_player_grows_heavy_and_slow_and_recovers_fully_outside_or_when_switched_off(bool off)
    {
        var map = Gloom();
        var movement = map.Local.refs.movement;
        StandIn.Engine.Run(1.2f);
        // When fully heavy, gravity reaches its maximum multiplier and movement drops to its
        // minimum speed multiplier.
        Assert.Equal(Physics.gravity * Plugin.GloomMaxGravityMultiplier.Value, movement.GetGravityForce());
        Assert.Equal(Plugin.GloomMinSpeedMultiplier.Value, movement.waterMovementModifier, 3);

        if (off) DontTouchTheGroundNetwork.RequestSetEnabled(false);
        else StandIn.Characters.Place(map.Local, map.LocalFeet + new Vector3(60f, 0f, 60f));
        StandIn.Engine.Run(1.2f);
        Assert.Equal(Physics.gravity, movement.GetGravityForce());
        Assert.Equal(1f, movement.waterMovementModifier);
    }

    [Theory]
    [InlineData("wall")]
    [InlineData("rope")]
    [InlineData("vine")]
    public void Heavy_in_the_Gloom_the_player_climbs_slower_step_after_step_without_drift(string on)
    {
        var map = Gloom();
        var local = map.Local;
        // The vine is held in every case, but only the climbing flags decide whether the player is
        // on a wall, a rope or a vine.
        var vine = new GameObject("Vine").AddComponent<JungleVine>();
        local.data.isRopeClimbing = on == "rope";
        local.data.isVineClimbing = on == "vine";
        local.data.heldVine = vine;
        local.input.movementInput = new Vector2(0f, 1f);
        float Step()
        {
            var feet = StandIn.Characters.Feet(local);
            // Wall climbing is measured by the offset from the hip to the requested position,
            // without stepping the engine.
            if (on == "wall") return (local.refs.climbing.GetRequestedPostition() - local.GetBodypartRig(BodypartType.Hip).position).magnitude;
            StandIn.Engine.Step(0.02f);
            return (StandIn.Characters.Feet(local) - feet).magnitude;
        }
        StandIn.Engine.Run(1.2f);

        // The unhindered climb distance per step is 1.5 per second × 0.02 s = 0.03.
        float normal = 1.5f * 0.02f;
        Assert.Equal(normal * Plugin.GloomMinSpeedMultiplier.Value, Step(), 4);
        // A second step of the same length shows that the slowdown does not build up from step to
        // step.
        Assert.Equal(normal * Plugin.GloomMinSpeedMultiplier.Value, Step(), 4);
        // Climbing stops while the player leaves the fog and recovers, then the same climbing mode
        // is set again for the unhindered step.
        local.data.isRopeClimbing = local.data.isVineClimbing = false;
        StandIn.Characters.Place(local, map.LocalFeet + new Vector3(60f, 0f, 60f));
        StandIn.Engine.Run(1.2f);
        local.data.isRopeClimbing = on == "rope";
        local.data.isVineClimbing = on == "vine";
        Assert.Equal(normal, Step(), 4);
    }

    [Fact]
    public void Standing_on_a_Gloom_rock_brings_a_frog_from_the_ground_below_that_leaps_licks_and_goes()
    {
        var map = Start(Biome.BiomeType.Gloom);
        Plugin.GloomFrogLifetime.Value = 3f;
        var rock = map.RocksOf(Biome.BiomeType.Gloom)[0].bounds;
        StandIn.Characters.Place(map.Local, new Vector3(rock.center.x, rock.max.y, rock.center.z));
        map.Local.data.isGrounded = true;
        float target = map.Local.Center.y;

        // A frog appears once the player has stood on the rock for GloomFrogRockSeconds.
        StandIn.Engine.Run(Plugin.GloomFrogRockSeconds.Value + 0.1f);
        var frog = Object.FindObjectsByType<FrogTongue>(FindObjectsSortMode.None).Single();
        var from = frog.transform.position;
        Assert.True(from.y < target - 1f);
        // The frog starts below the player, between 4 m and the pop radius from the rock's centre
        // measured horizontally.
        Assert.InRange(new Vector2(from.x - rock.center.x, from.z - rock.center.z).magnitude, 4f, Plugin.GloomFrogPopRadius.Value);
        // The loop waits up to 300 frames for the first lick.
        for (int i = 0; i < 300 && frog.licked.Count == 0; i++) Frames();
        Assert.Equal(map.Local, frog.licked.Single());
        // At the lick, the frog has leapt to within 2 m below the player's centre.
        Assert.InRange(frog.transform.position.y, target - 2f, target);

        // After the 3 s lifetime set above, the frog is gone.
        StandIn.Engine.Run(3f);
        Assert.Empty(Object.FindObjectsByType<FrogTongue>(FindObjectsSortMode.None));
    }

    /// <summary>A Citadel map after a Gloom (GloomRegion) whose fog amount is 0.8, the camera at the player's head.</summary>
    private static StandIn.BuiltMap Citadel() =>
        Start(Biome.BiomeType.Citadel, new StandIn.MapOptions { Caldera = Biome.BiomeType.GloomRegion }, map =>
        {
            // Segment 3's day-night profile gives a height fog amount of 0.8, and the Citadel fog
            // is scaled from that value.
            map.Segments[3].dayNightProfile.globalStaticShaderFloats = new[]
            {
                new ShaderParameters { parameter = DayNightManager.ShaderParams.HeightFogAmount, paramValue = 0.8f },
            };
            // The camera is placed at the player's head so the rendered fog is the fog the player
            // sees.
            map.Camera.transform.position = map.Local.GetBodypart(BodypartType.Head).transform.position;
        });

    private static T Made<T>(string name) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).SingleOrDefault(c => c.name == name);

    [Fact]
    public void In_the_Citadel_ring_the_player_grows_drowsy_faster_higher_up_in_mist_fog_shell_and_Gloom_fog()
    {
        var map = Citadel();
        float floor = map.Campfires[3].transform.position.y + Plugin.KilnSafeHeightAboveCampfire.Value;
        float ceiling = map.Progress.progressPoints.Last().position.y - Plugin.CitadelSummitSafeDepth.Value;
        // The drowsy rate rises linearly from the base rate at the floor to the base rate ×
        // DrowsyMaxMultiplier at the ceiling. The floor is campfire 3 plus the safe height, and
        // the ceiling is the last progress point minus the safe depth. A player halfway between
        // them gets a multiplier halfway from 1 to the maximum.
        float perSecond = Plugin.CitadelDrowsyPerSecond.Value *
                          Mathf.Lerp(1f, Plugin.CitadelDrowsyMaxMultiplier.Value, Mathf.InverseLerp(floor, ceiling, map.Local.Center.y));
        float fogSeen = -1f;
        // The fog is read while the camera renders, because outside rendering the global value is
        // 0.
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += (_, _) => fogSeen = Shader.GetGlobalFloat("HeightFogAmount");

        StandIn.Engine.Run(2f);
        // Two seconds should add between 1.5 and 2.5 seconds' worth of drowsiness.
        Assert.InRange(Status(map.Local, CharacterAfflictions.STATUSTYPE.Drowsy), perSecond * 1.5f, perSecond * 2.5f);
        Assert.True(Made<ParticleSystem>("DontTouchTheGround_CitadelMist").particleCount > 0);
        // Inside the ring, the rendered fog is the inside strength times the Gloom fog amount of
        // 0.8.
        Assert.Equal(Plugin.CitadelInsideFogStrength.Value * 0.8f, fogSeen, 3);
        Assert.Equal(0f, Shader.GetGlobalFloat("HeightFogAmount"));
        var shell = Made<MeshRenderer>("DontTouchTheGround_CitadelFogShell").sharedMaterial;
        Assert.Equal(Plugin.CitadelFogOpacity.Value, shell.GetFloat("_Opacity"));
        Plugin.CitadelFogOpacity.Value = 0.25f;
        // A change to the opacity setting reaches the shell material at once, without waiting a
        // frame.
        Assert.Equal(0.25f, shell.GetFloat("_Opacity"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Switching_off_or_a_new_map_removes_the_Citadel_ring_and_its_mist_shell_and_fog(bool newMap)
    {
        var local = Citadel().Local;
        StandIn.Engine.Run(2f);
        if (newMap)
        {
            // The new map's player stands where the old ring was.
            var feet = StandIn.Characters.Feet(local);
            local = StandIn.MapBuilder.Build(Biome.BiomeType.Shore).Local;
            StandIn.Characters.Place(local, feet);
        }
        else DontTouchTheGroundNetwork.RequestSetEnabled(false);
        // Starting fogSeen at -1 means that the later check for 0 proves a render actually
        // happened with no fog.
        float fogSeen = -1f, drowsy = Status(local, CharacterAfflictions.STATUSTYPE.Drowsy);
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += (_, _) => fogSeen = Shader.GetGlobalFloat("HeightFogAmount");

        StandIn.Engine.Run(1f);
        Assert.Null(Made<ParticleSystem>("DontTouchTheGround_CitadelMist"));
        Assert.Null(Made<MeshRenderer>("DontTouchTheGround_CitadelFogShell"));
        Assert.Equal(0f, fogSeen);
        // Once the ring is gone, drowsiness stops growing.
        Assert.Equal(drowsy, Status(local, CharacterAfflictions.STATUSTYPE.Drowsy));
    }
}
