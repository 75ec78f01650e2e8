// Stand-in for Unity's Input System (UnityEngine.InputSystem): a keyboard whose keys the host presses
// (StandIn.Engine.PressKey holds a key down for the next frame).
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        H,
        F10,
    }

    public partial class Keyboard
    {
        private readonly HashSet<Key> pending = new HashSet<Key>();
        private readonly HashSet<Key> down = new HashSet<Key>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => new KeyControl(this, key);

        internal bool IsDown(Key key) => down.Contains(key);

        internal void Press(Key key) => pending.Add(key);

        /// <summary>Keys pressed since the last frame go down for this frame.</summary>
        internal void BeginFrame()
        {
            down.Clear();
            down.UnionWith(pending);
            pending.Clear();
        }

        internal void EndFrame() => down.Clear();

        internal void ResetKeys()
        {
            pending.Clear();
            down.Clear();
        }
    }

    /// <summary>One key of the keyboard: down only in the frame after the host pressed it.</summary>
    public partial class KeyControl
    {
        private readonly Keyboard keyboard;
        private readonly Key key;

        internal KeyControl(Keyboard keyboard, Key key)
        {
            this.keyboard = keyboard;
            this.key = key;
        }

        public bool wasPressedThisFrame => keyboard.IsDown(key);
    }
}
