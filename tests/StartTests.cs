/*
 * The plug-in starts as BepInEx loads it, and the challenge switch brings the gated patches.
 */
using System.IO;
using DontTouchTheGround.Network;
using HarmonyLib;
using Xunit;

namespace DontTouchTheGround.Tests;

public class StartTests : HostTest
{
    [Fact]
    public void Plugin_starts_and_applies_the_always_patched_patches()
    {
        StartPlugin();

        // The host records this line when the plug-in loads.
        Assert.Contains("[Info: DontTouchTheGround] Plugin DontTouchTheGround is loaded!", StandIn.BepInExHost.LogLines);
        Assert.Contains("DontTouchTheGroundEnabled = false", ConfigText);
        // The game loads a level: GameUtils.Awake runs, and its [AlwaysPatched] postfix adds the network.
        var map = StandIn.MapBuilder.Build(Biome.BiomeType.Shore);
        Assert.NotNull(map.GameUtils.GetComponent<DontTouchTheGroundNetwork>());
        // While the challenge is off, the gated Collide patch is not applied.
        Assert.False(Patched(AccessTools.Method(typeof(CollisionModifier), nameof(CollisionModifier.Collide))));
    }

    [Fact]
    public void Challenge_switched_on_offline_brings_the_gated_patches_at_the_next_frame()
    {
        StartPlugin();
        StandIn.MapBuilder.Build(Biome.BiomeType.Shore);
        var collide = AccessTools.Method(typeof(CollisionModifier), nameof(CollisionModifier.Collide));
        var groundCheck = AccessTools.Method(typeof(CharacterMovement), nameof(CharacterMovement.RaycastGroundCheck));
        var lineCheck = AccessTools.Method(typeof(HelperFunctions), nameof(HelperFunctions.LineCheck));
        Frames();

        DontTouchTheGroundNetwork.RequestSetEnabled(true);
        // The switch sets ModState at once, but the gated patches only arrive at the next frame.
        Assert.True(ModState.Active);
        Assert.False(Patched(collide));
        Frames();
        Assert.True(Patched(collide));
        Assert.True(Patched(groundCheck));
        Assert.False(Patched(lineCheck)); // a [GroundlessPatch], only in Groundless mode
        Assert.Contains("DontTouchTheGroundEnabled = true", ConfigText);

        DontTouchTheGroundNetwork.RequestSetEnabled(false);
        Frames();
        // Switching off removes the gated patches at the next frame and saves the switch as false.
        Assert.False(Patched(collide));
        Assert.False(Patched(groundCheck));
        Assert.Contains("DontTouchTheGroundEnabled = false", ConfigText);
    }
}
