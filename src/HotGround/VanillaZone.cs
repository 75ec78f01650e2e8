/*
 * Holds which original colliders and renderers a zone keeps; KeepCollider and KeepRenderer default
 * to null, SafeAt to false.
 */
using System;

namespace DontTouchTheGround.HotGround;

/// <summary>
///     元の地形のコライダー・見た目のどれを残すかを決める設定
/// </summary>
internal sealed class VanillaZone
{
    public bool SplitMeshes;
    public KeepVanillaCheck KeepConvertedRenderer;
    public KeepVanillaCheck KeepCollider = delegate { return null; };
    public KeepVanillaCheck KeepRenderer = delegate { return null; };
    public Func<UnityEngine.Vector3, bool> SafeAt = delegate { return false; };
}
