/*
 * Hazard ground in every biome: each row of the table converted on its map, the contact rules,
 * the vanilla zones, the live changes, the revert, the hot-rock material and the campfire range,
 * each driven through Plugin and the stand-in host as the game drives it.
 */
using System;
using System.IO;
using System.Linq;
using DontTouchTheGround.HotGround;
using DontTouchTheGround.Network;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Status = CharacterAfflictions.STATUSTYPE;

namespace DontTouchTheGround.Tests;

/// <summary>
/// Each test builds a biome, switches the challenge on and checks the CollisionModifier, marker,
/// material or mesh on each surface. Touch then measures what a contact really applies.
/// </summary>
public class HazardGroundTests : HostTest
{
    private const Biome.BiomeType Shore = Biome.BiomeType.Shore;
    /// <summary>
    /// The segment index of the Kiln, used to index the map's per-segment Rocks, Grounds, Segments
    /// and Biomes arrays.
    /// </summary>
    private const int Kiln = (int)Segment.TheKiln;

    /// <summary>The level loads, the challenge is switched on and half a second of frames runs.</summary>
    private static StandIn.BuiltMap Converted(Biome.BiomeType biome, StandIn.MapOptions options = null)
    {
        var map = StandIn.MapBuilder.Build(biome, options);
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        Frames(30);
        return map;
    }

    /// <summary>
    /// The local character waits a second in the air, its statuses cleared, then has its feet at
    /// feet for the given time: one touch of what it stands on or leans against.
    /// </summary>
    private static CharacterAfflictions Touch(StandIn.BuiltMap map, Vector3 feet, float seconds = 0.5f)
    {
        // Starting 50 m up keeps the character clear of every surface while it waits.
        StandIn.Characters.Place(map.Local, feet + Vector3.up * 50f);
        StandIn.Engine.Run(1f);
        var afflictions = map.Local.refs.afflictions;
        foreach (Status status in Enum.GetValues(typeof(Status)))
        {
            // Every status is zeroed, so the value read afterwards comes only from this touch.
            afflictions.SetStatus(status, 0f);
        }
        StandIn.Characters.Place(map.Local, feet);
        // Placing the feet does not mark the character grounded, so that is set by hand.
        map.Local.data.isGrounded = true;
        StandIn.Engine.Run(seconds);
        return afflictions;
    }

    /// <summary>
    /// The centre of the surface's top face, where the feet are placed to stand on it.
    /// </summary>
    private static Vector3 Top(Collider surface) => new(surface.bounds.center.x, surface.bounds.max.y, surface.bounds.center.z);

    /// <summary>
    /// Non-trigger colliders below root, including inactive ones, which are the surfaces a player
    /// can touch.
    /// </summary>
    private static Collider[] Under(Transform root) => root.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();

    private static Collider VoidRock(StandIn.BuiltMap map, int n) => map.Void.transform.Find("Rock " + n).GetComponent<Collider>();

    /// <summary>
    /// The shared material shows which material the surface is painted with.
    /// </summary>
    private static Material Shown(Collider c) => c.GetComponent<MeshRenderer>().sharedMaterial;

    [Fact]
    public void Shore_ground_and_rocks_turn_hot_in_the_hot_rock_material_and_the_luggage_is_left_alone()
    {
        StartPlugin();
        var map = Converted(Shore);
        var hot = Resources.FindObjectsOfTypeAll<Material>().Single(m => m.name == "M_Rock_Volcano_Hot");

        foreach (var surface in map.RocksOf(Shore).Append(map.GroundOf(Shore)))
        {
            var modifier = surface.GetComponent<CollisionModifier>();
            // Every Shore rock and the ground get Hot with damage 0.025 and cooldown 0.75, and are
            // painted with the very same hot-rock material instance.
            Assert.Equal((Status.Hot, 0.025f, 0.75f), (modifier.statusType, modifier.damage, modifier.cooldown));
            Assert.Same(hot, Shown(surface));
        }
        var luggage = Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None).Single();
        Assert.Null(luggage.GetComponent<CollisionModifier>());
        Assert.Equal("M_Luggage", luggage.GetComponent<MeshRenderer>().sharedMaterial.name);
        // A 0.5 s touch is shorter than the 0.75 s cooldown, so exactly one application of 0.025
        // lands.
        Assert.Equal(0.025f, Touch(map, Top(map.GroundOf(Shore))).GetCurrentStatus(Status.Hot), 4);
    }

    [Theory]
    [InlineData(Biome.BiomeType.Tropics, Status.Poison, "DontTouchTheGround_PoisonRock")]
    [InlineData(Biome.BiomeType.Roots, Status.Spores, "DontTouchTheGround_SporeRock")]
    public void Tropics_and_Roots_rocks_use_their_sections_interval_and_amount_in_the_status_colour(Biome.BiomeType biome, Status status, string material)
    {
        var plugin = StartPlugin();
        // Each biome's settings live in a config section named after the biome. The interval
        // becomes the cooldown and the amount becomes the damage.
        Assert.True(plugin.Config.TryGetEntry<float>(biome.ToString(), "RockIntervalSeconds", out var interval));
        Assert.True(plugin.Config.TryGetEntry<float>(biome.ToString(), "RockAmount", out var amount));
        interval.Value = 2f;
        amount.Value = 0.05f;
        var map = Converted(biome);

        var rock = map.RocksOf(biome)[0];
        var modifier = rock.GetComponent<CollisionModifier>();
        Assert.Equal((status, 0.05f, 2f), (modifier.statusType, modifier.damage, modifier.cooldown));
        Assert.Equal(material, Shown(rock).name);
        var afflictions = map.Local.refs.afflictions;
        Color.RGBToHSV(status == Status.Poison ? afflictions.colorPoison : afflictions.colorSpores, out var wanted, out _, out _);
        Color.RGBToHSV(Shown(rock).GetColor("_BaseColor"), out var hue, out _, out _);
        // The rock's base colour has to share its hue with the game's own colour for that status.
        Assert.Equal(wanted, hue, 3);
    }

    [Fact]
    public void Alpine_ground_turns_cold_at_twice_the_cooldown_and_the_rocks_picked_for_the_run_too()
    {
        StartPlugin();
        Plugin.AlpineColdRockShare.Value = 1f;
        var map = Converted(Biome.BiomeType.Alpine);

        var ground = map.GroundOf(Biome.BiomeType.Alpine).GetComponent<CollisionModifier>();
        // The cooldown of 1.5 is twice the Shore value of 0.75.
        Assert.Equal((Status.Cold, 1.5f), (ground.statusType, ground.cooldown));
        // A share of 1 picks every Alpine rock for the run.
        Assert.All(map.RocksOf(Biome.BiomeType.Alpine), r => Assert.True(r.TryGetComponent<HotGroundMarker>(out _)));
    }

    [Fact]
    public void On_the_Kiln_map_three_in_ten_rocks_petrify_and_the_games_hot_rocks_are_reused()
    {
        StartPlugin();
        Plugin.KilnPetrifyPerTouch.Value = 5;
        var map = Converted(Biome.BiomeType.Volcano, new StandIn.MapOptions { Kiln = Biome.BiomeType.Volcano, RocksPerSegment = 20 });

        // Single() checks that no rock carries a second modifier.
        var rocks = map.Rocks[Kiln].Select(r => r.GetComponents<CollisionModifier>().Single()).ToList();
        var petrified = rocks.Where(m => m.applyPetrify).ToList();
        // Out of 20 rocks, three in ten would be six, and the range allows for the random pick.
        Assert.InRange(petrified.Count, 3, 9);
        Assert.All(petrified, m => Assert.Equal(5f, m.damage));
        // The other rocks keep the game's own Hot modifier with damage 0.05 and get no marker.
        Assert.All(rocks.Except(petrified), m => Assert.Equal((Status.Hot, 0.05f, false), (m.statusType, m.damage, m.TryGetComponent<HotGroundMarker>(out _))));
        Touch(map, Top(petrified[0].GetComponent<Collider>()));
        // One touch adds KilnPetrifyPerTouch, here 5, to petrification.
        Assert.Equal(5f, map.Local.data.petrifyAmount, 3);
    }

    [Fact]
    public void The_Citadel_turns_everything_and_the_outer_wall_to_hunger_or_petrify_and_a_hunger_rock_sounds_at_the_hip()
    {
        StartPlugin();
        var map = Converted(Biome.BiomeType.Kiln, new StandIn.MapOptions { RocksPerSegment = 20 });

        var everything = Under(map.Segments[Kiln].segmentParent.transform)
            .Concat(Under(map.Biomes[Kiln].transform.Find("Gloom Temple"))).Select(c => c.GetComponent<CollisionModifier>()).ToList();
        // Twenty rocks plus the temple's colliders give 26 converted surfaces.
        Assert.Equal(26, everything.Count);
        Assert.All(everything, m => Assert.True(m.applyPetrify || m.statusType == Status.Hunger));
        // The petrify share of 26 may fall anywhere from 4 to 12.
        Assert.InRange(everything.Count(m => m.applyPetrify), 4, 12);

        var rock = map.Rocks[Kiln].First(r => !r.GetComponent<CollisionModifier>().applyPetrify);
        var afflictions = Touch(map, Top(rock));
        Assert.Equal(0.025f, afflictions.GetCurrentStatus(Status.Hunger), 4);
        var played = SFX_Player.instance.played.Last();
        Assert.Same(afflictions.injuryHunger, played.sfx);
        Assert.Equal(map.Local.GetBodypartRig(BodypartType.Hip).transform.position, played.position);
        // A hunger touch plays the game's hunger injury sound at the hip at twice its set volume.
        Assert.Equal(2f * played.sfx.settings.volume, played.volume);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(0)]
    public void In_Nadir_everything_petrifies_and_a_marked_vine_petrifies_its_climber_while_Camping_is_on(int camping)
    {
        StartPlugin();
        RunSettings.SetValue(RunSettings.SETTINGTYPE.Camping, camping);
        var map = Converted(Biome.BiomeType.Void);

        var vine = map.Void.GetComponentInChildren<JungleVine>();
        var bridge = map.Void.GetComponentInChildren<BreakableBridge>();
        var converted = Under(vine.transform).Concat(Under(bridge.transform)).Append(VoidRock(map, 1)).Append(VoidRock(map, 3));
        // The vine, every bridge plank and Rocks 1 and 3 petrify. The luggage is left alone.
        Assert.All(converted, c => Assert.True(c.GetComponent<CollisionModifier>().applyPetrify));
        Assert.Null(map.Void.GetComponentInChildren<Luggage>().GetComponent<CollisionModifier>());
        Assert.NotNull(vine.GetComponent<PetrifyVineMarker>());

        map.Local.data.isVineClimbing = true;
        map.Local.data.heldVine = vine;
        StandIn.Engine.Run(1.6f);
        // 1.6 s on a marked vine counts as three touches while Camping is 1, and as none when it
        // is 0.
        Assert.Equal(camping * 3 * Plugin.KilnPetrifyPerTouch.Value, map.Local.data.petrifyAmount, 3);
    }

    [Theory]
    [InlineData(0, false, 1)]
    [InlineData(5, false, 6)]
    [InlineData(5, true, 4)]
    public void Green_ground_at_the_peak_makes_drowsy_faster_for_each_lit_flare_there(int lit, bool capped, int times)
    {
        StartPlugin();
        Plugin.PeakFlareMultiplierCapped.Value = capped;
        var map = Converted(Biome.BiomeType.Peak);
        Vector3 summit = map.Progress.progressPoints.Last().position;
        // For example, with lit = 5, flares 0 to 4 are lit at the summit, flare 5 is unlit there
        // and flare 6 is lit 200 m below. Only the five at the summit count.
        for (int i = 0; i <= lit + 1; i++)
        {
            // The lit flares at the summit, one unlit there and one lit far below.
            var flare = new GameObject("Flare").AddComponent<Flare>();
            flare.transform.position = i == lit + 1 ? summit + Vector3.down * 200f : summit;
            flare.GetData<BoolItemData>(DataEntryKey.IsLit).Value = i != lit;
        }

        var ground = map.GroundOf(Biome.BiomeType.Peak);
        var afflictions = Touch(map, Top(ground));
        // Each lit summit flare adds one step to the rate: five give six times 0.025 uncapped, or
        // four times with the cap on.
        Assert.Equal(0.025f * times, afflictions.GetCurrentStatus(Status.Drowsy), 4);
        // Peak rocks stay untouched. Only the green ground is converted.
        Assert.All(map.RocksOf(Biome.BiomeType.Peak), r => Assert.Null(r.GetComponent<CollisionModifier>()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void With_DamageOnlyWhenStanding_only_a_contact_within_50_degrees_of_up_applies(bool onTop)
    {
        StartPlugin();
        Plugin.DamageOnlyWhenStanding.Value = true;
        var map = Converted(Shore);
        var rock = map.RocksOf(Shore)[0].bounds;

        // Leaning against the rock's side with the feet above the ground.
        var afflictions = Touch(map, onTop ? Top(map.RocksOf(Shore)[0]) : new Vector3(rock.max.x + 0.1f, rock.min.y + 0.5f, rock.center.z));
        Assert.Equal(onTop ? 0.025f : 0f, afflictions.GetCurrentStatus(Status.Hot), 4);
    }

    [Fact]
    public void Two_planks_of_one_bridge_touched_at_once_count_as_one_touch()
    {
        StartPlugin();
        var map = Converted(Biome.BiomeType.Void);
        var planks = Under(map.Void.GetComponentInChildren<BreakableBridge>().transform);

        // Feet at the planks' mean x press on two planks at once.
        Touch(map, new Vector3(planks.Average(p => p.bounds.center.x), planks[0].bounds.max.y, planks[0].bounds.center.z));
        // Yet only one KilnPetrifyPerTouch is added.
        Assert.Equal(Plugin.KilnPetrifyPerTouch.Value, map.Local.data.petrifyAmount, 3);
    }

    [Fact]
    public void Kiln_ground_reaching_below_the_safe_height_above_the_entrance_campfire_stays_vanilla()
    {
        StartPlugin();
        // The Kiln segment's ground top lies 100 m above the Caldera campfire; its rocks stand on it.
        Plugin.KilnSafeHeightAboveCampfire.Value = 100f;
        var map = Converted(Biome.BiomeType.Volcano, new StandIn.MapOptions { Kiln = Biome.BiomeType.Volcano, RocksPerSegment = 10 });

        var ground = map.Grounds[Kiln];
        Assert.Null(ground.GetComponent<CollisionModifier>());
        Assert.Equal("M_Ground_Volcano", Shown(ground).name);
        // The ground is left vanilla by the safe height, while the rocks standing on it are still
        // converted.
        Assert.Contains(map.Rocks[Kiln], r => r.GetComponent<CollisionModifier>().applyPetrify);
    }

    [Fact]
    public void A_Citadel_rock_reaching_into_the_summit_depth_is_harmless_there_and_split_so_only_that_part_looks_vanilla()
    {
        StartPlugin();
        var summitTop = StandIn.MapBuilder.SegmentOrigin((int)Segment.Peak).y + 1f;
        var rockTop = StandIn.MapBuilder.SegmentOrigin(Kiln).y + StandIn.MapBuilder.RockSize.y;
        // The depth is set so the rock's top lies just inside the summit's safe zone while its
        // sides lie outside it.
        Plugin.CitadelSummitSafeDepth.Value = summitTop - rockTop;
        var map = Converted(Biome.BiomeType.Kiln);
        var rock = map.Rocks[Kiln][0];
        var bounds = rock.bounds;

        // Standing on the top applies nothing, while leaning on the side applies a status.
        Assert.Equal(0f, Touch(map, Top(rock)).currentStatuses.Sum());
        Assert.True(Touch(map, new Vector3(bounds.max.x + 0.1f, bounds.min.y + 0.5f, bounds.center.z)).currentStatuses.Sum() > 0f);
        var materials = rock.GetComponent<MeshRenderer>().sharedMaterials;
        Assert.Equal("M_Rock_Kiln", materials[1].name);
        Assert.StartsWith("DontTouchTheGround_", materials[0].name);
        var mesh = rock.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(2, mesh.subMeshCount);
        // The mesh is split into two submeshes. Submesh 1 keeps the game's material, and all its
        // vertices lie at the rock's top height, so only the top looks vanilla.
        Assert.All(mesh.GetTriangles(1), i => Assert.Equal(bounds.max.y, rock.transform.TransformPoint(mesh.vertices[i]).y, 3));
    }

    [Fact]
    public void The_Citadel_outer_wall_beyond_the_radius_from_the_axis_stays_vanilla()
    {
        StartPlugin();
        Plugin.CitadelOuterWallRadius.Value = 10f;
        var map = Converted(Biome.BiomeType.Kiln);

        var model = map.Biomes[Kiln].transform.Find("Gloom Temple/Temple_Model");
        // With a 10 m radius, only the Column is marked. Every other temple collider, Wall N
        // included, keeps its own material.
        Assert.All(Under(model), c => Assert.Equal(c.name == "Column", c.TryGetComponent<HotGroundMarker>(out _)));
        Assert.Equal("M_Temple_Wall", Shown(model.Find("Wall N").GetComponent<Collider>()).name);
    }

    [Theory]
    [InlineData(40f, 15f, true)]
    [InlineData(5f, 15f, false)]
    [InlineData(5f, 25f, true)]
    public void Nadir_keeps_the_start_area_with_the_luggage_near_the_spawn_and_the_goal_gate_surroundings_vanilla(float search, float goal, bool kept)
    {
        StartPlugin();
        // With a search radius of 40, Rock 2 falls inside the kept start area. At 5 it does not,
        // and only a goal radius above its 21 m from the gate keeps it.
        Plugin.NadirStartSearchRadius.Value = search;
        Plugin.NadirSafeMargin.Value = 5f;
        Plugin.NadirGoalSafeRadius.Value = goal;
        var map = Converted(Biome.BiomeType.Void);

        // The ground under the spawn point always stays; Rock 2 lies past the luggage, 21 m from the gate.
        Assert.Null(map.VoidGround.GetComponent<CollisionModifier>());
        Assert.Equal(kept, VoidRock(map, 2).GetComponent<CollisionModifier>() == null);
        // Rock 1 is converted in every case.
        Assert.NotNull(VoidRock(map, 1).GetComponent<CollisionModifier>());
    }

    [Fact]
    public void A_material_put_back_by_another_party_is_reapplied_within_a_second()
    {
        StartPlugin();
        var map = Converted(Biome.BiomeType.Tropics);
        var renderer = map.RocksOf(Biome.BiomeType.Tropics)[0].GetComponent<MeshRenderer>();
        var poison = renderer.sharedMaterial;

        renderer.sharedMaterials = new[] { Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == "M_Rock_Tropics") };
        // After another party puts the original material back, the mod's material is back within
        // 1.05 s.
        StandIn.Engine.Run(1.05f);
        Assert.Same(poison, renderer.sharedMaterial);
    }

    /// <summary>
    /// Builds a fingerprint of every mesh renderer outside characters, inactive ones included. It
    /// covers path, scale, mesh, materials, component types and modifier fields, and is sorted so
    /// that find order does not matter.
    /// </summary>
    private static string[] Scene() => Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)
        .Where(r => r.GetComponentInParent<Character>(true) == null)
        .Select(r => HazardGround.GetPath(r.transform) + r.transform.localScale + (r.TryGetComponent<MeshFilter>(out var f) ? f.sharedMesh.GetInstanceID() : 0)
            + string.Join(",", r.sharedMaterials.Select(m => m.GetInstanceID()))
            + string.Join(",", r.GetComponents<Component>().Select(c => c.GetType().Name))
            + string.Join(",", r.GetComponents<CollisionModifier>().Select(m => $"{m.applyEffects} {m.applyPetrify} {m.statusType} {m.damage} {m.cooldown}")))
        .OrderBy(s => s).ToArray();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Switching_off_restores_every_collider_material_mesh_scale_and_game_modifier_and_destroys_what_it_made(bool citadel)
    {
        StartPlugin();
        // A safe depth of 98 is also used for the Citadel case, with a touch on a Mesa rock for
        // the other map, so that split meshes and runtime changes are there to undo.
        Plugin.CitadelSummitSafeDepth.Value = 98f;
        var map = citadel
            ? StandIn.MapBuilder.Build(Biome.BiomeType.Kiln)
            : StandIn.MapBuilder.Build(Biome.BiomeType.Mesa, new StandIn.MapOptions { Kiln = Biome.BiomeType.Volcano, Void = true, RocksPerSegment = 10 });
        Frames();
        var before = Scene();
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        Frames(30);
        if (!citadel)
        {
            Touch(map, Top(map.RocksOf(Biome.BiomeType.Mesa)[0]), 3f);
        }
        // The scene must differ while the challenge is on, or the comparison below would prove
        // nothing.
        Assert.NotEqual(before, Scene());

        DontTouchTheGroundNetwork.RequestSetEnabled(false);
        Frames(2);
        Assert.Equal(before, Scene());
        // The only created material allowed to outlive switching off is the hot-rock copy. No
        // created mesh may remain.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Material>(), m => m.name.StartsWith("DontTouchTheGround_") && m.name != "DontTouchTheGround_M_Rock_Volcano_Hot");
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Mesh>(), m => m.name.StartsWith("DontTouchTheGround_"));
    }

    [Fact]
    public void A_new_map_drops_the_old_records_and_is_converted_afresh()
    {
        StartPlugin();
        Converted(Shore);
        var second = Converted(Shore);
        var rock = second.RocksOf(Shore)[0];
        // The second map is converted even though records from the first map existed.
        Assert.True(rock.TryGetComponent<HotGroundMarker>(out _));

        DontTouchTheGroundNetwork.RequestSetEnabled(false);
        Frames(2);
        // Switching off restores the second map's rock, so the records now belong to it.
        Assert.Null(rock.GetComponent<CollisionModifier>());
        Assert.Equal("M_Rock_Shore", Shown(rock).name);
    }

    private static string SnapshotPath => Path.Combine(BepInEx.Paths.ConfigPath, "DontTouchTheGround_HotRockMaterial.json");

    /// <summary>The level that held the game's hot-rock materials unloads them.</summary>
    private static void UnloadHotRock()
    {
        foreach (var material in Resources.FindObjectsOfTypeAll<Material>().Where(m => m.name.StartsWith("M_Rock_Volcano_Hot")))
        {
            // Object.Destroy takes effect at the end of the frame, hence the frame run afterwards.
            Object.Destroy(material);
        }
        Frames();
    }

    [Fact]
    public void A_guest_converts_once_the_run_parameters_arrive_and_without_a_hot_rock_material_only_the_colliders_after_five_seconds()
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Shore, new StandIn.MapOptions { HotRockLoaded = false });
        UnloadHotRock();
        var view = JoinAsGuest(map);
        var rock = map.RocksOf(Shore)[0];
        StandIn.Engine.Run(2f);
        // The guest does not convert before the run parameters arrive.
        Assert.False(rock.TryGetComponent<HotGroundMarker>(out _));

        StandIn.Network.Deliver(view, "DTTG_RunParams", PhotonNetwork.MasterClient, 0.5f, 42, false);
        StandIn.Engine.Run(4.8f);
        // With no hot-rock material loaded, conversion waits about five seconds after the
        // parameters.
        Assert.False(rock.TryGetComponent<HotGroundMarker>(out _));
        StandIn.Engine.Run(0.4f);
        Assert.True(rock.TryGetComponent<HotGroundMarker>(out _));
        // After that, only colliders are converted, and the rock keeps its own look.
        Assert.Equal("M_Rock_Shore", Shown(rock).name);
    }

    [Fact]
    public void The_loaded_hot_rock_material_is_saved_once_and_its_copy_paints_a_later_map_without_it()
    {
        StartPlugin();
        Converted(Shore);
        var json = File.ReadAllText(SnapshotPath);
        // The first conversion saves the shader and texture names of the loaded hot-rock material.
        Assert.Contains("\"shader\": \"W/Peak_Rock\"", json);
        Assert.Contains("\"texture\": \"A_Texture 53\"", json);
        File.Delete(SnapshotPath);

        Converted(Shore);
        // A second conversion in the same session does not write the snapshot again.
        Assert.False(File.Exists(SnapshotPath));
        UnloadHotRock();
        var map = Converted(Shore, new StandIn.MapOptions { HotRockLoaded = false });
        // With the game's material unloaded, the copy made earlier in the session paints the
        // rocks.
        Assert.Equal("DontTouchTheGround_M_Rock_Volcano_Hot", Shown(map.RocksOf(Shore)[0]).name);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void In_a_later_session_a_map_without_it_rebuilds_the_hot_rock_from_the_snapshot_else_from_the_petrify_stone(bool saved)
    {
        StartPlugin();
        if (saved)
        {
            Converted(Shore);
        }
        // A new session drops the in-memory copy, so the material has to be rebuilt.
        NewGameSession();
        UnloadHotRock();
        var map = Converted(Shore, new StandIn.MapOptions { HotRockLoaded = false, PetrifyStones = true });

        var material = Shown(map.RocksOf(Shore)[0]);
        if (saved)
        {
            // With a snapshot, the rebuilt material takes its texture from the snapshot and a
            // fixed base colour.
            Assert.Equal("DontTouchTheGround_M_Rock_Volcano_Hot_Rebuilt", material.name);
            Assert.Equal("A_Texture 53", material.GetTexture("_Texture1").name);
            Assert.Equal(new Color(0.6f, 0.25f, 0.1f), material.GetColor("_BaseColor"));
        }
        else
        {
            Assert.Equal("DontTouchTheGround_M_Rock_Volcano_Hot_FromPetrify", material.name);
            // Without a snapshot, the material is derived from the petrify stone with the _Color3
            // value the test pins.
            Assert.Equal(new Color(22.627417f, 2.7292135f, 0f, 1f), material.GetColor("_Color3"));
        }
    }

    [Fact]
    public void While_the_challenge_is_on_every_campfire_has_the_configured_range_and_off_puts_back_its_own()
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Shore);
        map.Campfires[1].moraleBoostRadius = 12f;
        map.Campfires[2].moraleBoostRadius = 0f;
        var own = map.Campfires.Select(c => c.moraleBoostRadius).ToArray();
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        Frames(2);
        // Ranges are set in metres divided by unitsToMeters, with 30 as the default. A campfire
        // whose own radius is 0 stays at 0.
        Assert.All(map.Campfires.Where((_, i) => i != 2), c => Assert.Equal(30f / CharacterStats.unitsToMeters, c.moraleBoostRadius, 4));
        Assert.Equal(0f, map.Campfires[2].moraleBoostRadius);
        Plugin.CampfireRangeMeters.Value = 40f;
        Frames();
        // A live change to 40 applies on the next frame.
        Assert.Equal(40f / CharacterStats.unitsToMeters, map.Campfires[0].moraleBoostRadius, 4);

        DontTouchTheGroundNetwork.RequestSetEnabled(false);
        Frames(2);
        // Switching off puts back each campfire's own radius, including the 12 and the 0.
        Assert.Equal(own, map.Campfires.Select(c => c.moraleBoostRadius));
    }
}
