// Stand-in for the engine's PlayerPrefs: values kept in memory for the run.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void DeleteKey(string key) => values.Remove(key);

        /// <summary>
        /// Does nothing in this stub, so values last only for the run; Unity writes the preferences
        /// to disk here.
        /// </summary>
        public static void Save()
        {
        }
    }
}
