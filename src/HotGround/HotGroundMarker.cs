/*
 * Tags hazard ground and limits touches per group and character: repeated touches on one group
 * within 0.75 s count once, shared across all markers of that group.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DontTouchTheGround.HotGround;

internal class HotGroundMarker : MonoBehaviour
{
    public System.Func<Vector3, bool> SafeAt;
    public Object Group;
    public bool AnyContact;

    private static readonly Dictionary<(int group, int character), float> _lastTouch = new();
    private const float GroupCooldown = 0.75f;

    public bool TryTouchGroup(Character character)
    {
        if (Group == null)
        {
            return true;
        }
        var key = (Group.GetInstanceID(), character.GetInstanceID());
        // A rejected touch keeps the old timestamp. A touch at 10.0 s blocks 10.5 s, but 10.8 s
        // counts.
        if (_lastTouch.TryGetValue(key, out var last) && Time.time - last < GroupCooldown)
        {
            return false;
        }
        _lastTouch[key] = Time.time;
        return true;
    }
}
