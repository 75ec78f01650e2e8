/*
 * Marks that PatchGate reads on the patch classes: which ones stay applied from Init on, and which
 * ones only while Groundless mode is on. A class with neither is applied while either mode is on.
 */
using System;

namespace DontTouchTheGround.Patches;

/// <summary>Applied once at PatchGate.Init and never removed.</summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class AlwaysPatchedAttribute : Attribute
{
}

/// <summary>Applied only while ModState.Groundless is on.</summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class GroundlessPatchAttribute : Attribute
{
}
