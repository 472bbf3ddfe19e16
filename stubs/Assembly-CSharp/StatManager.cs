// Stand-in for the game's stat manager: the score screen, and the save data (here: the gamemode settings the player turned on).
using System.Collections.Generic;
using UnityEngine;

public class StatManager : MonoBehaviour
{
    public UI_ScoreScreen scoreScreen;

    public UI_ScoreScreen GetScoreScreen(bool win) => scoreScreen;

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
