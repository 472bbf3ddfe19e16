/*
 * Process-wide map from string id to a level, filled by Register, read by Load and emptied by
 * Clear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bralarel.WelveRel
{
	public static class CustomLevelRegistry
	{
		private static readonly Dictionary<string, M_Level> loaded = new Dictionary<string, M_Level>();

		public static void Register(string id, M_Level level)
		{
			// Registering an existing id replaces its level.
			loaded[id] = level;
		}

		public static M_Level Load(string id)
		{
			// An unknown id leaves level null, so Load returns null.
			loaded.TryGetValue(id, out M_Level level);
			return level;
		}

		public static void Clear()
		{
			loaded.Clear();
		}
	}
}
