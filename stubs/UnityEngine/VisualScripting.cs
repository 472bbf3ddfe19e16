// Stand-in for the engine's visual scripting core (Unity.VisualScripting), of which the plug-in uses the deep copy and the conversion of values.
using System;
using System.Collections.Generic;
using System.Globalization;
using StandIn;

namespace Unity.VisualScripting
{
    public static class Serialization
    {
        /// <summary>A copy of plain data: its serialized fields copied deeply, engine objects kept by reference.</summary>
        public static T CloneViaSerialization<T>(T value, bool forceReflected = false) => Cloner.CopyData(value);
    }

    public static class ConversionUtility
    {
        /// <summary>The value as T: itself when it is a T, else converted, a fraction dropped on the way to a whole number.</summary>
        public static T ConvertTo<T>(this object source)
        {
            if (source is T same) return same;
            if (source is float || source is double) source = Math.Truncate(Convert.ToDouble(source, CultureInfo.InvariantCulture));
            return (T)Convert.ChangeType(source, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public static class StringUtility
    {
    }
}
