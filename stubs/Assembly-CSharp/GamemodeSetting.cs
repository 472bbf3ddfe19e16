// Stand-in for the game's gamemode setting asset (one option on the gamemode screen, saved per gamemode).
using System.Collections.Generic;
using UnityEngine;

public class GamemodeSetting : ScriptableObject
{
    public string id;
    public string title;
    public string description;
    public Color color = Color.white;
    public ProgressionUnlock unlock;
    public List<string> exclusiveSettings = new List<string>();
}
