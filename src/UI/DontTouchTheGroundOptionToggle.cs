/*
 * Menu row bound to either ModState.Enabled or ModState.GroundlessEnabled, as chosen by
 * Groundless; user input only sends network requests, and the checkbox is redrawn from ModState
 * whenever it reports a change.
 */
using DontTouchTheGround.Network;
using UnityEngine;
using UnityEngine.UI;

namespace DontTouchTheGround.UI;

internal class DontTouchTheGroundOptionToggle : CustomOptionBase
{
    public Toggle toggle;
    public bool Groundless;

    private int _lastRequestFrame = -1;

    private bool Value =>
        Groundless
            ? ModState.GroundlessEnabled
            : ModState.Enabled;

    private void Request(bool value)
    {
        if (Groundless)
        {
            DontTouchTheGroundNetwork.RequestSetGroundless(value);
        }
        else
        {
            DontTouchTheGroundNetwork.RequestSetEnabled(value);
        }
    }

    private void OnEnable()
    {
        ModState.Changed += OnStateChanged;
        ModState.GroundlessChanged += OnStateChanged;
        Refresh();
    }

    private void OnDisable()
    {
        ModState.Changed -= OnStateChanged;
        ModState.GroundlessChanged -= OnStateChanged;
    }

    private void OnStateChanged(bool value)
    {
        Refresh();
    }

    public void Refresh()
    {
        // Updates the checkbox without raising onValueChanged, so refreshing never triggers
        // another request.
        toggle?.SetIsOnWithoutNotify(Value);
    }

    public override void OnClick()
    {
        base.OnClick();
        RequestOnce(!Value);
    }

    public void OnToggleValueChanged(bool value)
    {
        RequestOnce(value);
    }

    /// <summary>
    /// A button click and the Toggle's own value change can both arrive in one frame; only the
    /// first sends a request, and the second just redraws from current state so the two cannot
    /// cancel each other.
    /// </summary>
    private void RequestOnce(bool value)
    {
        if (_lastRequestFrame == Time.frameCount)
        {
            Refresh();
            return;
        }

        _lastRequestFrame = Time.frameCount;
        Request(value);
    }

    public override void RestoreDefault()
    {
        Request(false);
    }
}
