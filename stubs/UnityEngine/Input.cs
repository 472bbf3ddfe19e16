// Stand-in for the engine's legacy input: the keys and mouse buttons held, as the host or a test sets them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, LeftControl = 306, RightControl = 305 }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);

        /// <summary>Stand-in only: presses or lets go of a key.</summary>
        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
    }
}
