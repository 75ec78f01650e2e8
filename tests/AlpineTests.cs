/*
 * The Alpine: shaky rocks and icicles kept in step between players, the slip on frozen ground, the
 * fog and its cold and warmth, and the cold rocks, each driven as the game and its players drive
 * them on an Alpine map with the Tropics and its campfire before it.
 */
using System;
using System.Linq;
using System.Reflection;
using DontTouchTheGround.HotGround;
using DontTouchTheGround.Network;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace DontTouchTheGround.Tests;

/// <summary>
/// Each test builds an Alpine map through StartAlpine or InTheFog, moves the game on with Frames
/// and StandIn.Engine.Run, and then reads rigidbodies, the RPCs in StandIn.Network.Outbox, statuses
/// and materials. Network roles are set through StandIn.Network before the challenge is switched
/// on, so the role is already in place when the challenge starts.
/// </summary>
public class AlpineTests : HostTest
{
    /// <summary>
    /// Shorthand passed to MapBuilder.Build, RocksOf and GroundOf, so every map and lookup here is
    /// the Alpine one.
    /// </summary>
    private const Biome.BiomeType Alpine = Biome.BiomeType.Alpine;

    /// <summary>
    /// xUnit makes a new instance for every test, so this reset runs before each of them.
    /// </summary>
    public AlpineTests()
    {
        // The plug-in's clocks and caches last the game's whole session, while each test's host
        // starts time at 0 again with new objects.
        Reset(typeof(AlpineSlip), "_searchedSound", false);
        // With the flag back at false and the cached list at null, slip sounds cached from an
        // earlier test's objects are not reused.
        Reset(typeof(AlpineSlip), "_slipSounds", null);
        // The three clocks start at -100 rather than 0. The host's time is back at 0, so none of
        // them reads as a hook shot, slip or grounding that has just happened.
        Reset(typeof(AlpineWeather), "_lastHookShot", -100f);
        Reset(typeof(AlpineWeather), "_slipUntil", -100f);
        Reset(typeof(AlpineWeather), "_lastGrounded", -100f);
    }

    /// <summary>
    /// Writes a private static field by reflection. GetField returns null for a name that no longer
    /// exists, and the null-forgiving call then throws, so a renamed field fails every test in the
    /// constructor.
    /// </summary>
    private static void Reset(Type type, string field, object value) =>
        type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);

    /// <summary>The plug-in, an Alpine map, the challenge on and the Alpine converted.</summary>
    private static StandIn.BuiltMap StartAlpine(float coldShare = 0f, float shakyShare = 1f, Action<StandIn.BuiltMap> before = null)
    {
        // Order matters here. The plug-in starts, the two shares are written, the map is built,
        // and `before` edits the map or the network role. Only then is the challenge switched on,
        // so the conversion sees all of it. Frames(2) lets the switch take effect before the test
        // reads anything.
        StartPlugin();
        Plugin.AlpineColdRockShare.Value = coldShare;
        Plugin.AlpineShakyRockShare.Value = shakyShare;
        // Twelve rocks per segment give the share-and-seed test enough rocks to split between cold
        // and shaky ones.
        var map = StandIn.MapBuilder.Build(Alpine, new StandIn.MapOptions { RocksPerSegment = 12 });
        before?.Invoke(map);
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        Frames(2);
        return map;
    }

    /// <summary>The local character stands on top of the collider, at its middle.</summary>
    private static void StandOn(StandIn.BuiltMap map, Collider under)
    {
        // The feet go to the top face at the centre of the collider's world bounds. The grounded
        // flag is set by hand so the standing logic counts the character as on that surface.
        Bounds b = under.bounds;
        StandIn.Characters.Place(map.Local, new Vector3(b.center.x, b.max.y, b.center.z));
        map.Local.data.isGrounded = true;
    }

    /// <summary>
    /// The outbox keeps every message sent since the host started, so calls such as Single() cover
    /// the whole test up to that point.
    /// </summary>
    private static StandIn.RpcMessage[] Sent(string method) => StandIn.Network.Outbox.Where(m => m.Method == method).ToArray();

    /// <summary>
    /// With the default full shaky share, n picks the n-th shaking rock in RocksOf order. ElementAt
    /// throws when fewer than n+1 rocks shake.
    /// </summary>
    private static BoxCollider ShakyRock(StandIn.BuiltMap map, int n = 0) =>
        map.RocksOf(Alpine).Where(r => r.GetComponent<ShakyFall>() != null).ElementAt(n);

    /// <summary>Plain rocks, the campfire before the Alpine lit, the local character on a rock in the fog.</summary>
    private static StandIn.BuiltMap InTheFog()
    {
        // No rock is cold or shaky, so standing on rock 0 neither slips nor falls. Lighting
        // campfire 1, the one before the Alpine, lets the fog form; the campfire theory below
        // shows this holds for every state but Off.
        var map = StartAlpine(0f, 0f, m => m.Campfires[1].state = Campfire.FireState.Lit);
        StandOn(map, map.RocksOf(Alpine)[0]);
        Frames();
        return map;
    }

    /// <summary>
    /// Reads the local character's current Cold status, the value every cold rate here is measured
    /// from.
    /// </summary>
    private static float Cold(StandIn.BuiltMap map) => map.Local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);

    /// <summary>
    /// The rate is the status gained over the run divided by the run's length. For example, Cold
    /// going from 0.10 to 0.14 over the default 2 seconds gives 0.02 per second. A warming effect
    /// gives a negative rate.
    /// </summary>
    private static float ColdPerSecond(StandIn.BuiltMap map, float seconds = 2f)
    {
        float before = Cold(map);
        StandIn.Engine.Run(seconds);
        return (Cold(map) - before) / seconds;
    }

    /// <summary>
    /// Searches all loaded materials by name, inactive ones included. Null means the fog surface is
    /// gone, and a second match would make SingleOrDefault throw.
    /// </summary>
    private static Material FogSurface() =>
        Resources.FindObjectsOfTypeAll<Material>().SingleOrDefault(m => m != null && m.name == "DontTouchTheGround_AlpineFogSurface");

    /// <summary>Whether the look moves off its place within a few frames.</summary>
    private static bool Jitters(Transform look) =>
        Enumerable.Range(0, 3).Any(_ => { Frames(); return look.localPosition != Vector3.zero; });

    [Fact]
    public void A_rock_stood_on_jitters_shakes_the_camera_harder_and_falls_at_the_stand_seconds()
    {
        // The rock is tipped 45 degrees and hangs just clear of the ground.
        var map = StartAlpine(before: m =>
        {
            Transform tipped = m.RocksOf(Alpine)[0].transform;
            tipped.rotation = Quaternion.Euler(45f, 0f, 0f);
            tipped.position += new Vector3(0f, 1.1f, 0f);
        });
        // With every rock shaky, the first ShakyRock is rock 0, the tipped one.
        BoxCollider rock = ShakyRock(map);
        Vector3 home = rock.transform.position;
        // Unlike StandOn, no grounded flag is set here; checkGroundEachStep is switched on for the
        // movement instead.
        StandIn.Characters.Place(map.Local, new Vector3(home.x, rock.bounds.max.y, home.z));
        map.Local.refs.movement.checkGroundEachStep = true;

        StandIn.Engine.Run(1f);
        Assert.True(Jitters(rock.transform.Find("DontTouchTheGround_ShakeMesh")));
        // The shake amounts are read in the order they were recorded, so a last amount above the
        // first shows that the shake grew while the character stood.
        var shakes = GamefeelHandler.instance.shakes.Select(s => s.amount).ToList();
        Assert.True(shakes.Last() > shakes.First());
        // Time so far is 1 second plus up to three jitter frames. Running AlpineShakyStandSeconds
        // - 1.2 more stops just short of the stand seconds, so the body must still be kinematic.
        StandIn.Engine.Run(Plugin.AlpineShakyStandSeconds.Value - 1.2f);
        Assert.True(rock.GetComponent<Rigidbody>().isKinematic);

        // Another 0.8 seconds passes the stand seconds by about 0.6, so the body is released and
        // the strongest recorded shake is exactly 8.
        StandIn.Engine.Run(0.8f);
        Assert.False(rock.GetComponent<Rigidbody>().isKinematic);
        Assert.Equal(8f, GamefeelHandler.instance.shakes.Max(s => s.amount));
        // Half a second later the rock has moved toward lower z. Its bottom sits on the Alpine
        // ground's top to two decimals, so it fell and came to rest there.
        StandIn.Engine.Run(0.5f);
        Assert.True(rock.transform.position.z < home.z);
        Assert.Equal(map.GroundOf(Alpine).bounds.max.y, rock.bounds.min.y, 2);
    }

    [Fact]
    public void The_master_sums_the_standing_reported_sends_the_fall_and_the_rest_pose_and_answers_late_joiners()
    {
        // The master role is set in `before`, so the plug-in is master when the challenge switches
        // on. Remote player 2 sends the stand reports below.
        var map = StartAlpine(before: _ => StandIn.Network.SetMaster());
        var guest = StandIn.Network.AddRemotePlayer(2);
        // Deliveries in these tests go to the PhotonView on GameUtils, and the plug-in answers
        // messages sent to that view ID.
        int view = map.GameUtils.GetComponent<PhotonView>().ViewID;
        // The front rock: nothing stands between it and the ground's edge it is pushed toward.
        BoxCollider rock = map.RocksOf(Alpine).OrderBy(r => r.bounds.min.z).First();
        // Index is the rock's number in every message about it. It is the only argument of the
        // fall and appears in the index array of the world state.
        int index = rock.GetComponent<ShakyFall>().Index;

        // A report of 1.5 seconds sends no fall. A second report of 1.6 brings the master's sum to
        // 3.1 and sends exactly one fall.
        StandIn.Network.Deliver(view, "DTTG_RockStandTime", guest, index, 1.5f);
        Assert.Empty(Sent("DTTG_ShakyRock"));
        StandIn.Network.Deliver(view, "DTTG_RockStandTime", guest, index, 1.6f);
        Assert.Equal(new object[] { index }, Sent("DTTG_ShakyRock").Single().Args);
        // The fall is sent to All, and the master's own rock is already released right after the
        // send.
        Assert.Equal(RpcTarget.All, Sent("DTTG_ShakyRock").Single().Target);
        Assert.False(rock.GetComponent<Rigidbody>().isKinematic);

        // Pushed off its place, it slides to a stop on the ground under it and settles there.
        StandIn.Engine.Run(2.5f);
        // After 2.5 seconds the rock is kinematic again and on the ground. One world state has
        // gone out on channel 2: the rock indices, then eight floats per rock, which are a leading
        // value, position x, y, z, and the identity rotation 0, 0, 0, 1.
        Assert.True(rock.GetComponent<Rigidbody>().isKinematic);
        Assert.Equal(map.GroundOf(Alpine).bounds.max.y, rock.bounds.min.y, 2);
        Vector3 at = rock.transform.position;
        var rest = Sent("DTTG_WorldState").Single().Args;
        Assert.Equal((byte)2, rest[0]);
        Assert.Equal(new[] { index }, rest[1]);
        Assert.Equal(new[] { 2f, at.x, at.y, at.z, 0f, 0f, 0f, 1f }, rest[2]);

        // A joiner's request for channel 2 gets a snapshot addressed to that player alone. After
        // its first argument, it carries the same indices and records as the last world state.
        StandIn.Network.Deliver(view, "DTTG_SnapshotRequest", guest, (byte)2);
        var snapshot = Sent("DTTG_Snapshot").Single();
        Assert.Equal(guest, snapshot.TargetPlayer);
        Assert.Equal(rest.Skip(1), snapshot.Args.Skip(1));
    }

    [Fact]
    public void A_guest_reports_its_standing_and_shows_the_rock_as_the_master_says()
    {
        // The guest role is set before the switch. The master's State and RunParams messages then
        // set the run up, with a cold share of 0 and seed 7, in the argument order the
        // share-and-seed test uses.
        var map = StartAlpine(before: _ => StandIn.Network.SetGuest(2));
        int view = map.GameUtils.GetComponent<PhotonView>().ViewID;
        StandIn.Network.Deliver(view, "DTTG_State", PhotonNetwork.MasterClient, true, false);
        StandIn.Network.Deliver(view, "DTTG_RunParams", PhotonNetwork.MasterClient, 0f, 7, false);
        Frames(2);
        // Once the run is set up, the guest asks the master for channel 2's snapshot.
        Assert.Equal(RpcTarget.MasterClient, Sent("DTTG_SnapshotRequest").Single(m => (byte)m.Args[0] == 2).Target);
        BoxCollider rock = ShakyRock(map), other = ShakyRock(map, 1), third = ShakyRock(map, 2);
        int index = rock.GetComponent<ShakyFall>().Index;
        StandOn(map, rock);

        // Standing past the stand seconds on a guest only sends reports, all to the master. Their
        // sum lies between the stand seconds and one second more. The guest's rock stays
        // kinematic, because a guest does not drop it by its own count.
        StandIn.Engine.Run(Plugin.AlpineShakyStandSeconds.Value + 1f);
        var reports = Sent("DTTG_RockStandTime");
        Assert.All(reports, m => Assert.Equal(RpcTarget.MasterClient, m.Target));
        Assert.InRange(reports.Sum(m => (float)m.Args[1]), Plugin.AlpineShakyStandSeconds.Value, Plugin.AlpineShakyStandSeconds.Value + 1f);
        Assert.True(rock.GetComponent<Rigidbody>().isKinematic);

        // The master's fall message alone releases the rock. The world state after it has moved
        // the rock to the sent position by the time 1.1 seconds have passed.
        StandIn.Network.Deliver(view, "DTTG_ShakyRock", PhotonNetwork.MasterClient, index);
        Assert.False(rock.GetComponent<Rigidbody>().isKinematic);
        StandIn.Network.Deliver(view, "DTTG_WorldState", PhotonNetwork.MasterClient, (byte)2, new[] { index },
            new[] { 2f, 1f, 150f, 700f, 0f, 0f, 0f, 1f });
        StandIn.Engine.Run(1.1f);
        Assert.Equal(new Vector3(1f, 150f, 700f), rock.transform.position);

        // A late joiner's snapshot: each record to its own rock.
        StandIn.Network.Deliver(view, "DTTG_Snapshot", PhotonNetwork.MasterClient, (byte)2,
            new[] { other.GetComponent<ShakyFall>().Index, third.GetComponent<ShakyFall>().Index },
            new[] { 2f, 2f, 150f, 700f, 0f, 0f, 0f, 1f, 2f, 3f, 150f, 700f, 0f, 0f, 0f, 1f });
        // The sixteen floats split into two eight-float records, matched in order to the two
        // indices: other goes to x = 2 and third to x = 3. A rock placed from a snapshot is marked
        // Rested.
        Assert.Equal(new Vector3(2f, 150f, 700f), other.transform.position);
        Assert.Equal(new Vector3(3f, 150f, 700f), third.transform.position);
        Assert.True(other.GetComponent<ShakyFall>().Rested);
    }

    [Fact]
    public void A_touched_icicle_shakes_for_five_seconds_and_drops()
    {
        var map = StartAlpine();
        // Segment 2 holds the icicle. Standing 2.6 below it is close enough to set it shaking
        // within two frames.
        Transform icicle = map.Segments[2].segmentParent.transform.Find("Icicle");
        StandIn.Characters.Place(map.Local, icicle.position - new Vector3(0f, 2.6f, 0f));

        Frames(2);
        // IsShakingOnly reports the shake before any fall. The character then goes back to its
        // feet position, so the rest of the countdown runs with nobody under the icicle.
        Assert.True(icicle.GetComponent<ShakyFall>().IsShakingOnly);
        Assert.True(Jitters(icicle.Find("Mesh")));
        StandIn.Characters.Place(map.Local, map.LocalFeet);
        // At 4.8 seconds plus the early frames the icicle still hangs, and 0.3 seconds later it
        // drops. Its mesh is then back at zero offset, so the jitter has stopped.
        StandIn.Engine.Run(4.8f);
        Assert.True(icicle.GetComponent<Rigidbody>().isKinematic);
        StandIn.Engine.Run(0.3f);
        Assert.False(icicle.GetComponent<Rigidbody>().isKinematic);
        Assert.Equal(Vector3.zero, icicle.Find("Mesh").localPosition);
        // A second later the bottom of the icicle's MeshCollider lies on the ground's top.
        StandIn.Engine.Run(1f);
        Assert.Equal(map.GroundOf(Alpine).bounds.max.y, icicle.GetComponent<MeshCollider>().bounds.min.y, 2);
    }

    [Fact]
    public void Switching_off_puts_the_rocks_and_icicles_back()
    {
        // This icicle carries a kinematic body of its own, with gravity.
        var map = StartAlpine(before: m => m.Segments[2].segmentParent.transform.Find("Icicle").gameObject.AddComponent<Rigidbody>().isKinematic = true);
        BoxCollider rock = ShakyRock(map);
        Vector3 home = rock.transform.position;
        Transform icicle = map.Segments[2].segmentParent.transform.Find("Icicle");
        StandOn(map, rock);
        // Two seconds past the stand seconds the rock has fallen, so its position differs from
        // home.
        StandIn.Engine.Run(Plugin.AlpineShakyStandSeconds.Value + 2f);
        Assert.NotEqual(home, rock.transform.position);

        // Switching off puts back what the conversion changed. The rock returns home, loses its
        // ShakyFall, Rigidbody and shake mesh, and its renderer is on. The icicle loses ShakyFall,
        // its Box collider is on again, and the body it already had stays, kinematic and with
        // gravity.
        DontTouchTheGroundNetwork.RequestSetEnabled(false);
        Frames(2);
        Assert.Equal(home, rock.transform.position);
        Assert.Null(rock.GetComponent<ShakyFall>());
        Assert.Null(rock.GetComponent<Rigidbody>());
        Assert.Null(rock.transform.Find("DontTouchTheGround_ShakeMesh"));
        Assert.True(rock.GetComponent<MeshRenderer>().enabled);
        Assert.Null(icicle.GetComponent<ShakyFall>());
        Assert.True(icicle.Find("Box").GetComponent<BoxCollider>().enabled);
        Assert.True(icicle.GetComponent<Rigidbody>().isKinematic && icicle.GetComponent<Rigidbody>().useGravity);
    }

    [Fact]
    public void Sprinting_on_the_frozen_ground_knocks_the_runner_over_on_every_client_with_the_slip_sound()
    {
        // The master role means this client sends the slip and fall RPCs. The other character is
        // spawned 5 m to the side for the remote slip below.
        var map = StartAlpine(before: _ => StandIn.Network.SetMaster());
        var guest = StandIn.Network.AddRemotePlayer(2);
        Character other = StandIn.Characters.Spawn(map.LocalFeet + new Vector3(5f, 0f, 0f), false);
        // The character stands on the Alpine ground itself while sprinting; this is the surface
        // that slips.
        StandOn(map, map.GroundOf(Alpine));
        map.Local.data.isSprinting = true;

        // At 0.05 seconds past the slip run time, exactly one DTTG_Slip has gone to All with the
        // local character's view ID. One RPCA_Fall carries the slip fall seconds and 0, and the
        // local fallSeconds has counted down by less than 0.1.
        StandIn.Engine.Run(Plugin.AlpineSlipRunSeconds.Value + 0.05f);
        var slip = Sent("DTTG_Slip").Single();
        Assert.Equal(RpcTarget.All, slip.Target);
        Assert.Equal(new object[] { map.Local.refs.view.ViewID }, slip.Args);
        Assert.Equal(new object[] { Plugin.AlpineSlipFallSeconds.Value, 0f }, Sent("RPCA_Fall").Single().Args);
        Assert.InRange(map.Local.data.fallSeconds, Plugin.AlpineSlipFallSeconds.Value - 0.1f, Plugin.AlpineSlipFallSeconds.Value);
        // The slip sound is found by its SFX name and plays at the character's centre.
        var sounds = SFX_Player.instance.played.Where(p => p.sfx.name == "SFXI Banana Slip");
        Assert.Equal(map.Local.Center, sounds.Single().position);

        // Another player's slip: its sound plays here, and only its owner knocks it over.
        StandIn.Engine.Run(0.2f);
        // The guest's slip for other plays its sound at other's centre. No second RPCA_Fall is
        // sent and other's fallSeconds stays 0, because only the owner knocks its character over.
        StandIn.Network.Deliver(map.GameUtils.GetComponent<PhotonView>().ViewID, "DTTG_Slip", guest, other.refs.view.ViewID);
        Assert.Equal(other.Center, sounds.Last().position);
        Assert.Single(Sent("RPCA_Fall"));
        Assert.Equal(0f, other.data.fallSeconds);
    }

    [Theory]
    [InlineData("ground", 0.5f, false, true)]
    [InlineData("ground", 1.2f, false, false)]
    [InlineData("ground", 0f, true, false)]
    [InlineData("plain rock", 0f, false, false)]
    [InlineData("cold rock", 0f, false, true)]
    public void Only_an_unbroken_sprint_on_frozen_ground_or_a_cold_rock_slips(string surface, float jump, bool letGo, bool slips)
    {
        // A cold share of 1 makes every rock cold for the cold rock case. A shaky share of 0 keeps
        // any rock from falling away under the feet.
        var map = StartAlpine(surface == "cold rock" ? 1f : 0f, 0f);
        StandOn(map, surface == "ground" ? map.GroundOf(Alpine) : map.RocksOf(Alpine)[0]);
        map.Local.data.isSprinting = true;

        // The sequence is one second of grounded sprint, then one frame with sprint held or, with
        // letGo, released, then `jump` seconds in the air still sprinting, then one grounded
        // second. A 0.5 second hop on the ground still slips. A 1.2 second jump or a single
        // released frame gives no slip in the final second. Plain rocks never slip; cold ones do.
        StandIn.Engine.Run(1f);
        map.Local.data.isSprinting = !letGo;
        Frames();
        map.Local.data.isSprinting = true;
        // With jump 0 the character stays grounded, and Run(0) adds no time.
        map.Local.data.isGrounded = jump == 0f;
        StandIn.Engine.Run(jump);
        map.Local.data.isGrounded = true;
        StandIn.Engine.Run(1f);

        Assert.Equal(slips, map.Local.data.fallSeconds > 0f);
    }

    [Theory]
    [InlineData("Off", false)]
    [InlineData("Lit", true)]
    [InlineData("Extinguished", true)]
    [InlineData("none", true)]
    public void The_storms_stop_and_the_fog_waits_for_the_campfire_before_the_Alpine(string campfire, bool fog)
    {
        // Index 1 is the campfire before the Alpine. "none" takes it off its segment; the other
        // cases set its state from the name. The wind factor starts at 1 so the check below shows
        // the switch sets it to 0.
        var map = StartAlpine(before: m =>
        {
            if (campfire == "none") m.Segments[1].segmentCampfire = null;
            else m.Campfires[1].state = Enum.Parse<Campfire.FireState>(campfire);
            DayNightManager.instance.snowstormWindFactor = 1f;
        });
        StandOn(map, map.RocksOf(Alpine)[0]);
        Frames();

        // Biome 2 is the Alpine, and its WindChillZone is found even when inactive. The zone is
        // deactivated with its wind off in every case, while the fog and its surface exist for
        // every campfire state but Off.
        var storm = map.Biomes[2].GetComponentInChildren<WindChillZone>(true);
        Assert.False(storm.gameObject.activeSelf);
        Assert.False(storm.windActive);
        Assert.Equal(0f, DayNightManager.instance.snowstormWindFactor);
        Assert.Equal(fog, AlpineFog.Contains(map.Local.Center));
        Assert.Equal(fog, FogSurface() != null);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void The_fog_takes_FogOpacity_at_once_and_goes_when_an_Alpine_campfire_is_lit_or_the_challenge_is_off(bool off)
    {
        var map = InTheFog();
        // Writing the setting changes the live material's _Opacity at once, without rebuilding the
        // fog.
        Plugin.AlpineFogOpacity.Value = 0.25f;
        Assert.Equal(0.25f, FogSurface().GetFloat("_Opacity"));
        // Every face of the shell is a front face seen from outside (clockwise, as Unity draws).
        Mesh shell = Resources.FindObjectsOfTypeAll<MeshFilter>().Single(f => f.name == "Shell").sharedMesh;
        Vector3[] v = shell.vertices;
        int[] t = shell.GetTriangles(0);
        // For each triangle, the cross product of the two edges from the first vertex points along
        // the face's winding. The sum of the three vertices minus three times the bounds centre is
        // three times the vector from the centre to the triangle's middle. A positive dot product
        // therefore means the face points outward.
        for (int i = 0; i < t.Length; i += 3)
            Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), v[t[i]] + v[t[i + 1]] + v[t[i + 2]] - 3f * shell.bounds.center) > 0f);

        // Switching off and lighting the Alpine's own campfire, index 2, both tear the fog down.
        // Only switching off turns the Alpine storm zone back on.
        if (off) DontTouchTheGroundNetwork.RequestSetEnabled(false);
        else map.Campfires[2].state = Campfire.FireState.Lit;
        Frames(2);
        Assert.False(AlpineFog.Built);
        Assert.Null(FogSurface());
        Assert.Equal(off, map.Biomes[2].GetComponentInChildren<WindChillZone>(true).gameObject.activeSelf);
    }

    [Fact]
    public void Standing_in_the_fog_brings_the_nights_cold_then_twice_as_much()
    {
        var map = InTheFog();
        // The expected base rate is the night cold rate divided by AlpineColdIntervalMultiplier.
        float rate = Ascents.nightColdRate / Plugin.AlpineColdIntervalMultiplier.Value;

        // After AlpineIdleSeconds of standing still, the first 2-second window gives the base
        // rate. Running AlpineIdleHarderSeconds - 2 more puts the second window at idle plus
        // harder seconds, where the rate has doubled.
        StandIn.Engine.Run(Plugin.AlpineIdleSeconds.Value);
        Assert.Equal(rate, ColdPerSecond(map), 0.001f);
        StandIn.Engine.Run(Plugin.AlpineIdleHarderSeconds.Value - 2f);
        Assert.Equal(2f * rate, ColdPerSecond(map), 0.001f);
    }

    [Theory]
    [InlineData("sprint", 2.2f, -0.1f)]
    [InlineData("hook flight", 2.2f, -0.1f)]
    [InlineData("long hook flight", 4.2f, -0.2f)]
    [InlineData("flight", 2.2f, 0.02f)]
    [InlineData("rope climb", 1.5f, 0f)]
    public void Sprints_and_hook_flights_warm_climbing_is_neutral_in_the_fog(string doing, float seconds, float perSecond)
    {
        var map = InTheFog();
        // Waiting past the idle seconds makes the fog's cold apply. Setting Cold to 0.9 leaves
        // room for it to rise or fall.
        StandIn.Engine.Run(Plugin.AlpineIdleSeconds.Value + 0.1f);
        map.Local.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.9f);
        // For the hook cases, the grapple item goes in hand, the camera looks at rock 1's centre,
        // and the hook fires.
        if (doing.Contains("hook"))
        {
            var hook = map.Local.refs.items.SpawnItemInHand(RunSettings.GRAPPLE_MODE_ITEM).GetComponent<RescueHook>();
            map.Camera.transform.rotation = Quaternion.LookRotation(map.RocksOf(Alpine)[1].bounds.center - map.Camera.transform.position);
            hook.Fire();
        }
        // A sprint means sprinting and grounded. The hook flights and the plain flight are
        // neither, and the rope climb sets only the climbing flag.
        map.Local.data.isSprinting = doing == "sprint";
        map.Local.data.isGrounded = doing == "sprint";
        map.Local.data.isRopeClimbing = doing == "rope climb";

        // Measured over 1.5 seconds to within 0.01: a sprint and a 2.2-second hook flight warm by
        // 0.1 a second, and a 4.2-second hook flight by 0.2. A flight without a hook still cools
        // by 0.02, and rope climbing leaves Cold unchanged.
        StandIn.Engine.Run(seconds);
        Assert.Equal(perSecond, ColdPerSecond(map, 1.5f), 0.01f);
    }

    [Fact]
    public void The_screen_edge_turns_cold_in_the_fog_and_is_left_to_a_working_heat_pack()
    {
        var map = InTheFog();
        // The game's heat screen effect is the one that shows the fog's cold edge.
        ScreenVFX effect = GUIManager.instance.heatSVFX;
        // After the idle seconds plus the fade time, the effect is active at the configured
        // intensity, tinted to the hue of the character's colorCold.
        StandIn.Engine.Run(Plugin.AlpineIdleSeconds.Value + Plugin.AlpineScreenEffectFadeSeconds.Value + 0.1f);
        Material material = effect.renderer.sharedMaterial;
        Assert.True(effect.gameObject.activeSelf);
        Assert.Equal(Plugin.AlpineScreenEffectIntensity.Value, material.GetFloat("_Intensity"), 0.01f);
        Color.RGBToHSV(material.GetColor("_Color"), out float hue, out _, out _);
        Color.RGBToHSV(map.Local.refs.afflictions.colorCold, out float coldHue, out _, out _);
        Assert.Equal(coldHue, hue, 0.01f);

        // An affliction that lowers Cold over time takes the edge away: the effect is turned off,
        // its intensity set to 0, and its colour set to the orange checked below.
        map.Local.refs.afflictions.afflictionList.Add(new Affliction_AdjustColdOverTime { statusPerSecond = -0.01f });
        Frames();
        Assert.False(effect.gameObject.activeSelf);
        Assert.Equal(0f, material.GetFloat("_Intensity"));
        Assert.Equal(new Color(1f, 0.45f, 0.1f, 0.8f), material.GetColor("_Color"));
    }

    [Fact]
    public void After_a_slip_the_fogs_cold_is_stronger_for_the_slip_cold_seconds()
    {
        var map = InTheFog();
        // A harder-seconds value of 20 keeps the idle doubling out of both windows, so only the
        // slip multiplier changes the rate.
        Plugin.AlpineIdleHarderSeconds.Value = 20f;
        float rate = Ascents.nightColdRate / Plugin.AlpineColdIntervalMultiplier.Value;
        // The slip happens on the ground as in the slip test. The character then stops sprinting
        // and stands on a plain rock.
        StandOn(map, map.GroundOf(Alpine));
        map.Local.data.isSprinting = true;
        StandIn.Engine.Run(Plugin.AlpineSlipRunSeconds.Value + 0.05f);
        Assert.True(map.Local.data.fallSeconds > 0f);

        map.Local.data.isSprinting = false;
        StandOn(map, map.RocksOf(Alpine)[0]);
        // The first window opens idle + 0.1 seconds after stepping onto the rock and shows rate ×
        // AlpineSlipColdMultiplier. Running AlpineSlipColdSeconds - idle - 1 more puts the second
        // window at slip cold seconds + 0.1 after the step, where the plain rate is back.
        StandIn.Engine.Run(Plugin.AlpineIdleSeconds.Value + 0.1f);
        Assert.Equal(rate * Plugin.AlpineSlipColdMultiplier.Value, ColdPerSecond(map, 1f), 0.001f);
        StandIn.Engine.Run(Plugin.AlpineSlipColdSeconds.Value - Plugin.AlpineIdleSeconds.Value - 1f);
        Assert.Equal(rate, ColdPerSecond(map, 1f), 0.001f);
    }

    [Fact]
    public void The_hosts_share_and_seed_pick_the_cold_rocks_and_only_the_others_may_shake()
    {
        // The local cold share is 0, yet cold rocks appear, so the share that counts is the 0.5
        // the master sends in RunParams.
        StartPlugin();
        Plugin.AlpineColdRockShare.Value = 0f;
        StandIn.Network.SetGuest(2);
        // The same host builds one map per seed. The master's State switches each map on, and
        // RunParams gives each a share of 0.5, with seeds 1 and 2.
        var picks = new[] { 1, 2 }.Select(seed =>
        {
            var map = StandIn.MapBuilder.Build(Alpine, new StandIn.MapOptions { RocksPerSegment = 12 });
            int view = map.GameUtils.GetComponent<PhotonView>().ViewID;
            StandIn.Network.Deliver(view, "DTTG_State", PhotonNetwork.MasterClient, true, false);
            Frames(2);
            StandIn.Network.Deliver(view, "DTTG_RunParams", PhotonNetwork.MasterClient, 0.5f, seed, false);
            Frames(2);
            var rocks = map.RocksOf(Alpine);
            // A cold rock carries a CollisionModifier for the Cold status. Of 12 rocks at half
            // share, between 2 and 10 are cold, and the rocks without one are exactly those with
            // ShakyFall.
            var cold = rocks.Where(r => r.TryGetComponent(out CollisionModifier m) && m.statusType == CharacterAfflictions.STATUSTYPE.Cold).ToList();
            Assert.InRange(cold.Count, 2, 10);
            Assert.Equal(rocks.Except(cold), rocks.Where(r => r.GetComponent<ShakyFall>() != null));
            return string.Join(",", cold.Select(r => r.name));
        }).ToList();
        // The two seeds pick different cold rocks by name.
        Assert.NotEqual(picks[0], picks[1]);
    }
}
