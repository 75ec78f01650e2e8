/*
 * The test a VanillaZone runs on each original collider or renderer before it is converted.
 */
using UnityEngine;

namespace DontTouchTheGround.HotGround;

/// <summary>
/// Returns null to convert the object, or a short reason (for the log) to keep it vanilla.
/// </summary>
internal delegate string KeepVanillaCheck(Transform t, Bounds bounds);
