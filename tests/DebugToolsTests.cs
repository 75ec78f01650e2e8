/*
 * The debug tools: the probe key, the sound dump key, the quicksand overlay and the status-source
 * log, each driven as a player would.
 */
using System.IO;
using System.Linq;
using DontTouchTheGround.Network;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DontTouchTheGround.Tests;

/// <summary>
/// Each test switches the challenge on or sets a debug flag, triggers the tool as a player would,
/// and then reads the host's log lines, the files written or the GUI labels drawn.
/// </summary>
public class DebugToolsTests : HostTest
{
    [Fact]
    public void The_probe_key_logs_the_collider_in_front_of_the_camera()
    {
        StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Shore);
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        // Half a second of frames lets the conversion finish, so the probed rock reports itself as
        // converted.
        Frames(30);
        var rock = map.RocksOf(Biome.BiomeType.Shore)[0];
        // The camera is pointed at the first Shore rock, so the probe ray hits it.
        map.Camera.transform.rotation = Quaternion.LookRotation(rock.bounds.center - map.Camera.transform.position);

        StandIn.Engine.PressKey(Key.H);
        Frames();

        // The hit line has to carry the rock's full hierarchy path, its tag and a converted flag.
        // A second line lists shown objects, starting at index 0.
        var hit = StandIn.BepInExHost.LogLines.Single(l => l.Contains("[Probe] 当たり判定:"));
        Assert.Contains("Map/Biome_Shore/Segment_Beach/Rock ", hit);
        Assert.Contains("tag=Stone1 変換済み=True", hit);
        Assert.Contains(StandIn.BepInExHost.LogLines, l => l.Contains("[Probe] 表示[0] Map/Biome_Shore/Segment_Beach/"));
    }

    [Fact]
    public void The_sound_dump_key_writes_the_three_lists()
    {
        StartPlugin();
        StandIn.MapBuilder.Build(Biome.BiomeType.Mesa);

        // F10 writes three CSV files into a DontTouchTheGround_SoundDump folder under the root.
        StandIn.Engine.PressKey(Key.F10);
        Frames();

        var folder = Path.Combine(Root, "DontTouchTheGround_SoundDump");
        foreach (var file in new[] { "sfx_instances.csv", "audio_sources.csv", "audio_clips.csv" })
        {
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
        }

        // The Mesa map's SandLion sound instance must appear in the instance list.
        Assert.Contains("SFXI SandLion 1", File.ReadAllText(Path.Combine(folder, "sfx_instances.csv")));
    }

    [Fact]
    public void The_quicksand_overlay_shows_the_meter_while_it_is_above_zero()
    {
        StartPlugin();
        Plugin.ShowQuicksandMeter.Value = true;
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Mesa);
        map.Local.data.isGrounded = true;
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        // After a second standing on Mesa ground, the overlay shows a label reading 0.0 of 20 at
        // stage 0.
        Frames(60);
        Assert.Contains(StandIn.RenderWorld.GuiLabels, l => l.Text.StartsWith("Quicksand 0.0 / 20  (stage 0)"));

        // After MesaQuicksandStartSeconds plus one more second, the label shows a value above 0.0.
        StandIn.Engine.Run(Plugin.MesaQuicksandStartSeconds.Value + 1f);

        Assert.Contains(StandIn.RenderWorld.GuiLabels, l => l.Text.StartsWith("Quicksand ") && !l.Text.StartsWith("Quicksand 0.0"));
    }

    [Fact]
    public void The_status_source_log_tells_the_mods_rocks_from_other_sources()
    {
        StartPlugin();
        Plugin.LogStatusSources.Value = true;
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Tropics);
        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        StandIn.Engine.Run(1f);
        // A spore cloud of the game's adds spores too.
        var cloud = new GameObject("SporeCloud").AddComponent<CollisionModifier>();
        cloud.statusType = CharacterAfflictions.STATUSTYPE.Spores;
        cloud.Collide(map.Local, default);

        // Four more seconds give the Tropics rocks time to apply poison and the log time to
        // attribute both sources.
        StandIn.Engine.Run(4f);

        var lines = StandIn.BepInExHost.LogLines.Where(l => l.Contains("[StatusSources]")).ToList();
        Assert.Contains(lines, l => l.Contains("Poison <- DontTouchTheGround"));
        Assert.Contains(lines, l => l.Contains("Spores <- CollisionModifier"));
    }
}
