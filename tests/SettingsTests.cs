/*
 * Settings come from the config file, are written back to it, and follow edits made through the
 * ConfigFile during play as a config manager makes them.
 */
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace DontTouchTheGround.Tests;

/// <summary>
/// Checks how settings move between the config file in the test root and the plug-in. Some tests
/// write a file before the plug-in starts, some edit entries through the ConfigFile during play,
/// and then the test checks the Plugin values, their effect on converted rocks, or the text that
/// ConfigText reads back.
/// </summary>
public class SettingsTests : HostTest
{
    private void WriteConfig(string text)
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        File.WriteAllText(Path.Combine(Root, "config", "DontTouchTheGround.cfg"), text);
    }

    [Fact]
    public void A_value_saved_before_the_start_is_the_value_used_and_out_of_range_is_held_to_the_range()
    {
        // The second value of 7 is outside the range, and it reads back as 1, the top of the
        // range.
        WriteConfig("[Mesa]\nQuicksandStartSeconds = 5\n\n[RescueHook]\nHookShotFallSeconds = 7\n");
        StartPlugin();

        Assert.Equal(5f, Plugin.MesaQuicksandStartSeconds.Value);
        Assert.Equal(1f, Plugin.HookShotFallSeconds.Value);
    }

    [Fact]
    public void An_edit_through_the_config_file_reaches_the_setting_and_its_handler()
    {
        var plugin = StartPlugin();
        // Before Groundless is made available, its enabled state is not yet in the file.
        Assert.DoesNotContain("GroundlessEnabled", ConfigText);

        // [Groundless] Available's handler binds [State] GroundlessEnabled.
        Assert.True(plugin.Config.TryGetEntry<bool>("Groundless", "Available", out var available));
        available.Value = true;
        Assert.True(Plugin.GroundlessAvailable.Value);
        Assert.Contains("GroundlessEnabled = false", ConfigText);
    }

    [Fact]
    public void An_edit_of_the_Roots_rock_interval_and_amount_reaches_the_converted_rocks()
    {
        var plugin = StartPlugin();
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Roots);
        DontTouchTheGround.Network.DontTouchTheGroundNetwork.RequestSetEnabled(true);
        Frames(30);
        // Thirty frames give the challenge time to convert the Roots rocks into spore-giving
        // collision modifiers.
        var rock = map.RocksOf(Biome.BiomeType.Roots)[0].GetComponent<CollisionModifier>();
        Assert.Equal(CharacterAfflictions.STATUSTYPE.Spores, rock.statusType);

        Assert.True(plugin.Config.TryGetEntry<float>("Roots", "RockIntervalSeconds", out var interval));
        Assert.True(plugin.Config.TryGetEntry<float>("Roots", "RockAmount", out var amount));
        interval.Value = 3f;
        amount.Value = 0.05f;

        // The edited interval and amount reach the existing modifier as its cooldown and damage,
        // without waiting a frame.
        Assert.Equal(3f, rock.cooldown, 3);
        Assert.Equal(0.05f, rock.damage, 3);
    }

    [Fact]
    public void After_the_first_start_the_file_holds_every_setting_and_a_change_is_saved_to_it()
    {
        StartPlugin();
        // Carriage returns are removed so the "\n" searches below match on any line ending.
        var text = ConfigText.Replace("\r", "");
        foreach (ISetting setting in Settings.All)
        {
            var section = text.IndexOf($"[{setting.Section}]\n");
            Assert.True(section >= 0, setting.Section);
            // Each key must appear on a line after its section header.
            Assert.True(text.IndexOf($"\n{setting.Key} = ", section) > section, setting.Key);
        }

        Plugin.MesaQuicksandStartSeconds.Value = 3f;

        // A value set in code is written back to the file straight away.
        Assert.Contains("QuicksandStartSeconds = 3", ConfigText);
    }
}
