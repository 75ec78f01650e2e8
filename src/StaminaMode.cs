/*
 * How much stamina climbing costs in a challenge run; the host picks it per run through RunParams.
 */
namespace DontTouchTheGround;

public enum StaminaMode
{
    /// <summary>Climbing costs stamina as in a normal run.</summary>
    Easy,

    /// <summary>Climbing costs four times the stamina, as in Grapple runs.</summary>
    Normal,
}
