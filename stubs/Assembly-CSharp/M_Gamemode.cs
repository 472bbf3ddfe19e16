// Stand-in for the game's gamemode asset.
using System.Collections.Generic;
using UnityEngine;

public class M_Gamemode : ScriptableObject
{
    public bool allowLeaderboardScoring = true;
    public bool allowCheatedScores = true;
    public bool allowAchievements = true;
    /// <summary>Empty, not null, until set, as the engine makes serialized strings.</summary>
    public string gamemodeName = "";
    public List<GamemodeSetting> gamemodeSettings = new List<GamemodeSetting>();
    public List<M_Region> regions = new List<M_Region>();
    public string introText;
    public string newGameText;
    public string modeDescription;
    public bool allowCheats;
    public string steamLeaderboardName;
    public bool allowHeightAchievements;
    public bool baseGamemode;
    public bool useGamemodeSettings;
    public bool isEndless;
    public bool hasPerks;
    public bool hasRevives;
    public string modeType;
    public string gamemodeScene;
    public string capsuleName;
    public Sprite capsuleArt;
    public Sprite screenArt;
    public Sprite roachEndSprite;
    public GameObject gamemodePanel;
    public string roachBankID;
    public UI_ScoreScreen loseScreen;
    public UI_ScoreScreen winScreen;
    public Color gamemodeColor;
    public List<string> modeTags = new List<string>();
    public string unlockAchievement;
    public GameObject gamemodeModule;
    public int levelsToGenerate;
    public List<GameObject> availableTrinkets = new List<GameObject>();
    public List<M_Level.LevelAssetHolder> playlistLevelAssets = new List<M_Level.LevelAssetHolder>();
    public List<M_Level> playlistLevels = new List<M_Level>();
    public List<GameObject> gamemodeObjects = new List<GameObject>();
    public string unlockHint;
    public List<Item_Object> startItems = new List<Item_Object>();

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
