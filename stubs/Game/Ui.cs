// Stand-in for the game's UI, run settings and screen helpers (global namespace): the custom-run options window, RunSettings, GameUtils, GUIManager.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The game's always-present helper object; its GameObject carries a PhotonView.
/// </summary>
public partial class GameUtils : Photon.Pun.MonoBehaviourPunCallbacks
{
    public static GameUtils instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// A player joined the room. The stand-in game keeps nothing of it; it is here for the
    /// plug-in's patch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
    }
}

/// <summary>
/// The run's custom settings, one integer per setting (0 = off).
/// </summary>
public static partial class RunSettings
{
    public enum SETTINGTYPE
    {
        Grapple,
        Camping,
    }

    /// <summary>
    /// The item a Grapple run hands each player.
    /// </summary>
    public const string GRAPPLE_MODE_ITEM = "RescueHook";

    private static readonly Dictionary<SETTINGTYPE, int> _values = new Dictionary<SETTINGTYPE, int>();

    /// <summary>
    /// The run's value of the setting, or its default (0) when useDefault is true or it was
    /// never set.
    /// </summary>
    public static int GetValue(SETTINGTYPE setting, bool useDefault)
    {
        return !useDefault && _values.TryGetValue(setting, out int value) ? value : 0;
    }

    public static void SetValue(SETTINGTYPE setting, int value)
    {
        _values[setting] = value;
    }

    internal static void Clear()
    {
        _values.Clear();
    }
}

/// <summary>
/// The custom-run options window: its rows are its children.
/// </summary>
public partial class CustomOptionsWindow : MonoBehaviour
{
    /// <summary>
    /// Sets the window up. The stand-in's rows need no setting up; it is here for the plug-in's patch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpen()
    {
        gameObject.SetActive(true);
    }
}

/// <summary>
/// One row of the options window.
/// </summary>
public partial class CustomOptionBase : MonoBehaviour
{
    public SFX_Instance sfxClick;
    public SFX_Instance sfxHover;

    public virtual void OnClick()
    {
        if (sfxClick != null)
        {
            sfxClick.Play(transform.position);
        }
    }

    public virtual void RestoreDefault()
    {
    }
}

/// <summary>
/// A checkbox row bound to one RunSettings value; its Toggle shows the value.
/// </summary>
public partial class CustomOptionToggle : CustomOptionBase
{
    public RunSettings.SETTINGTYPE settingType;
    public Toggle toggle;

    public override void OnClick()
    {
        base.OnClick();
        Set(RunSettings.GetValue(settingType, false) == 0);
    }

    public override void RestoreDefault()
    {
        Set(false);
    }

    private void Set(bool on)
    {
        RunSettings.SetValue(settingType, on ? 1 : 0);
        if (toggle != null)
        {
            toggle.SetIsOnWithoutNotify(on);
        }
    }
}

/// <summary>
/// Hands a row's button events to its option.
/// </summary>
public partial class CustomOptionButtonHelper : MonoBehaviour
{
    public CustomOptionBase option;
}

/// <summary>
/// Sets its TMP_Text from the game's localisation table (the stand-in has none; the text stays as set).
/// </summary>
public partial class LocalizedText : MonoBehaviour
{
}

/// <summary>
/// The game's HUD.
/// </summary>
public partial class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public ScreenVFX heatSVFX;
    public bool photosensitivity;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>
/// A full-screen effect drawn by its renderer.
/// </summary>
public partial class ScreenVFX : MonoBehaviour
{
    public Renderer renderer;
}

namespace StandIn
{
    /// <summary>
    /// The game opening its custom-run window: a window with the Grapple checkbox row (a Toggle, a
    /// Button that clicks the option, its label and a LocalizedText), initialised and then opened.
    /// </summary>
    public static class CustomRunWindow
    {
        public static CustomOptionsWindow Open()
        {
            var window = new GameObject("CustomOptionsWindow").AddComponent<CustomOptionsWindow>();
            var row = new GameObject("GrappleToggle");
            row.transform.SetParent(window.transform, false);
            var option = row.AddComponent<CustomOptionToggle>();
            option.settingType = RunSettings.SETTINGTYPE.Grapple;
            option.sfxClick = ScriptableObject.CreateInstance<SFX_Instance>();
            option.toggle = new GameObject("Checkbox").AddComponent<Toggle>();
            option.toggle.transform.SetParent(row.transform, false);
            var button = new GameObject("Button").AddComponent<Button>();
            button.transform.SetParent(row.transform, false);
            button.gameObject.AddComponent<CustomOptionButtonHelper>().option = option;
            button.onClick.AddListener(option.OnClick);
            var label = new GameObject("Label");
            label.transform.SetParent(row.transform, false);
            label.AddComponent<TMPro.TMP_Text>().text = "GRAPPLE";
            label.AddComponent<LocalizedText>();
            window.Initialize();
            window.OnOpen();
            return window;
        }
    }
}
