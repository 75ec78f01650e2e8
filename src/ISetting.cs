/*
 * The non-generic face of Setting<T>, so that Settings.All can hold settings of every type and the
 * config binder can read and write them without knowing T.
 */
using System;
using BepInEx.Configuration;

namespace DontTouchTheGround;

internal interface ISetting
{
    string Section { get; }
    string Key { get; }
    Type SettingType { get; }
    ConfigDescription Description { get; }

    /// <summary>The value as an object; setting it goes through Setting&lt;T&gt;.Value.</summary>
    object BoxedValue { get; set; }

    event EventHandler SettingChanged;
}
