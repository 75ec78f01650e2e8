/*
 * Stores one typed mod setting in memory with its config section, key and description, and raises
 * SettingChanged only when the stored value really changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace DontTouchTheGround;

internal sealed class Setting<T> : ISetting
{
    private T _value;

    public Setting(string section, string key, T value, ConfigDescription description)
    {
        Section = section;
        Key = key;
        Description = description;
        _value = value;
    }

    public event EventHandler SettingChanged;

    public string Section { get; }
    public string Key { get; }
    public Type SettingType => typeof(T);
    public ConfigDescription Description { get; }

    public T Value
    {
        get => _value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value))
            {
                return;
            }

            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public object BoxedValue
    {
        get => _value;
        // Casts to T, which throws if the object is another type, then goes through Value so the
        // equality check and change event still apply.
        set => Value = (T)value;
    }
}
