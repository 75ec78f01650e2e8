/*
 * Each Create call builds a Setting and appends it to All, which never drops or deduplicates
 * entries, so the same section and key created twice appears twice. Bind ties every setting in All
 * to the config file under its section and key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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

    /// <summary>ConfigFile.Bind&lt;T&gt;(section, key, default, description), made for each setting's type.</summary>
    private static readonly MethodInfo ConfigBind = typeof(ConfigFile).GetMethods()
        .First(m => m.Name == nameof(ConfigFile.Bind) && m.GetParameters().Length == 4
                    && m.GetParameters()[0].ParameterType == typeof(string)
                    && m.GetParameters()[3].ParameterType == typeof(ConfigDescription));

    /// <summary>
    /// Binds every setting in All to an entry of the config file: the value saved in the file (held
    /// to its acceptable range) becomes the setting's value, and from then on a change on either
    /// side, a config manager's edit or the mod's own, reaches the other.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        var bound = new Dictionary<ConfigDefinition, List<ISetting>>();
        foreach (ISetting setting in All)
        {
            var entry = (ConfigEntryBase)ConfigBind.MakeGenericMethod(setting.SettingType)
                .Invoke(config, new[] { setting.Section, setting.Key, setting.BoxedValue, setting.Description });
            if (!bound.TryGetValue(entry.Definition, out var settings)) bound[entry.Definition] = settings = [];
            settings.Add(setting);
            setting.BoxedValue = entry.BoxedValue;
            setting.SettingChanged += (_, _) => entry.BoxedValue = setting.BoxedValue;
        }

        config.SettingChanged += (_, e) =>
        {
            if (!bound.TryGetValue(e.ChangedSetting.Definition, out var settings)) return;
            foreach (ISetting setting in settings) setting.BoxedValue = e.ChangedSetting.BoxedValue;
        };
    }
}
