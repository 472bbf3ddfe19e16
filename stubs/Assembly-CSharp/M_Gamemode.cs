// Stand-in for the game's gamemode asset.
using UnityEngine;

public class M_Gamemode : ScriptableObject
{
    public bool allowLeaderboardScoring = true;
    public bool allowCheatedScores = true;
    public bool allowAchievements = true;

    /// <summary>The game prepares the mode here; the plug-in's patches run around it.</summary>
    public void Initialize()
    {
    }
}
