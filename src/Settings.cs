/*
 * Each Create call builds a Setting and appends it to All, which never drops or deduplicates
 * entries, so the same section and key created twice appears twice.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace DontTouchTheGround;

internal static class Settings
{
    public static readonly List<ISetting> All = [];

    public static Setting<T> Create<T>(string section, string key, T value, string description)
    {
        return Create(section, key, value, new ConfigDescription(description));
    }

    public static Setting<T> Create<T>(string section, string key, T value, ConfigDescription description)
    {
        Setting<T> setting = new Setting<T>(section, key, value, description);
        All.Add(setting);
        return setting;
    }
}
