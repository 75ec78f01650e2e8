// Stand-in for Unity's Input System (UnityEngine.InputSystem): a keyboard whose keys the host presses.
namespace UnityEngine.InputSystem
{
    public enum Key { None, H, F10 }
}
