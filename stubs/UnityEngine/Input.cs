// Stand-in for the engine's legacy input: the keys and mouse buttons held, as the host or a test sets them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, LeftControl = 306, RightControl = 305, Mouse0 = 323 }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);

        /// <summary>Mouse button 0, 1 or 2 is held under its key code (Mouse0 onward).</summary>
        public static bool GetMouseButtonDown(int button) => held.Contains(KeyCode.Mouse0 + button);

        /// <summary>Stand-in only: presses or lets go of a key.</summary>
        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
    }
}
