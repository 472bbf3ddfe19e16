// Stand-in for the game's gamemode asset.
using System.Collections.Generic;
using UnityEngine;

public class M_Gamemode : ScriptableObject
{
    public bool allowLeaderboardScoring = true;
    public bool allowCheatedScores = true;
    public bool allowAchievements = true;
    public string gamemodeName;
    public List<GamemodeSetting> gamemodeSettings = new List<GamemodeSetting>();

    /// <summary>The game prepares the mode here; the plug-in's patches run around it.</summary>
    public void Initialize()
    {
    }

    /// <summary>The game starts a new run of the mode here; the plug-in's patches run around it.</summary>
    public void StartFreshGamemode()
    {
    }

    /// <summary>Whether the player has this setting turned on for this mode, in the saved settings.</summary>
    public bool HasActiveSetting(string id) => StatManager.saveData.IsSettingActive(gamemodeName, id);
}
