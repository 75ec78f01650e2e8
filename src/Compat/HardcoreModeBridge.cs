/*
 * Talks to the HardcoreMode plug-in when it is loaded, without a compile-time reference to it:
 * a challenge run is hard enough, so its mode is switched off for the run.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace DontTouchTheGround.Compat;

internal static class HardcoreModeBridge
{
    public const string PluginId = "HardcoreMode";

    /// <summary>
    /// Switches HardcoreMode off through its bool "Enabled" config entries; does nothing when the
    /// plug-in is not loaded. With save false the switch holds for this session only and the other
    /// plug-in's config file keeps the player's own choice.
    /// </summary>
    public static void ForceOff(bool save)
    {
        if (!Chainloader.PluginInfos.TryGetValue(PluginId, out var info) || info.Instance == null) return;
        ConfigFile config = info.Instance.Config;
        bool saveOnSet = config.SaveOnConfigSet;
        config.SaveOnConfigSet = save;
        try
        {
            foreach (var entry in config.Values)
            {
                if (entry.Definition.Key == "Enabled" && entry is ConfigEntry<bool> enabled && enabled.Value)
                {
                    enabled.Value = false;
                    Plugin.Log.LogInfo($"[{PluginId}] このランの間はOFFにしました ({entry.Definition.Section}.{entry.Definition.Key})");
                }
            }
        }
        finally
        {
            config.SaveOnConfigSet = saveOnSet;
        }
    }
}
