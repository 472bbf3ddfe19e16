// Stand-in for the engine's visual scripting core (Unity.VisualScripting), of which the plug-in uses the deep copy.
using System.Collections.Generic;
using StandIn;

namespace Unity.VisualScripting
{
    public static class Serialization
    {
        /// <summary>A copy of plain data: its serialized fields copied deeply, engine objects kept by reference.</summary>
        public static T CloneViaSerialization<T>(T value, bool forceReflected = false) => Cloner.CopyData(value);
    }

    public static class StringUtility
    {
    }
}
