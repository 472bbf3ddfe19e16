// Stand-in for the game's stat manager and its save data (here: the gamemode settings the player turned on).
using System.Collections.Generic;
using UnityEngine;

public class StatManager : MonoBehaviour
{
    public static SaveData saveData = new SaveData();

    public class SaveData
    {
        readonly Dictionary<string, HashSet<string>> activeSettings = new Dictionary<string, HashSet<string>>();

        public void SetSetting(string gamemode, string id, bool active)
        {
            if (!activeSettings.TryGetValue(gamemode, out HashSet<string> settings))
                activeSettings[gamemode] = settings = new HashSet<string>();
            if (active) settings.Add(id);
            else settings.Remove(id);
        }

        public bool IsSettingActive(string gamemode, string id) =>
            activeSettings.TryGetValue(gamemode, out HashSet<string> settings) && settings.Contains(id);
    }
}
