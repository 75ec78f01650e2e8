/*
 * The two switches of the mod, the same on every client: the challenge (DON'T TOUCH THE GROUND)
 * and GROUNDLESS. Setting a flag raises its event only when the value really changes; the config
 * entries and the checkboxes follow these events, and ModStateSync sends the flags on to the guests.
 */
using System;

namespace DontTouchTheGround;

internal static class ModState
{
    /// <summary>The challenge checkbox.</summary>
    public static bool Enabled { get; private set; }

    /// <summary>The GROUNDLESS checkbox, whether or not Groundless is available.</summary>
    public static bool GroundlessEnabled { get; private set; }

    /// <summary>The challenge rules are in effect: hazard ground and the biome gimmicks.</summary>
    public static bool Active => Enabled;

    /// <summary>
    /// Groundless mode is in effect: checked and available. With the challenge on as well, both
    /// run; where they touch the same ground, Groundless wins.
    /// </summary>
    public static bool Groundless => GroundlessEnabled && Plugin.GroundlessAvailable != null && Plugin.GroundlessAvailable.Value;

    /// <summary>Raised with the new value when Enabled changes.</summary>
    public static event Action<bool> Changed;

    /// <summary>Raised with the new value when GroundlessEnabled changes.</summary>
    public static event Action<bool> GroundlessChanged;

    public static void SetEnabled(bool value)
    {
        if (Enabled == value) return;
        Enabled = value;
        Changed?.Invoke(value);
    }

    public static void SetGroundless(bool value)
    {
        if (GroundlessEnabled == value) return;
        GroundlessEnabled = value;
        GroundlessChanged?.Invoke(value);
    }
}
