// Stand-in for the game's interface manager: the description line shown for what the player looks at.
using System.Collections.Generic;
using UnityEngine;

public class CL_UIManager : MonoBehaviour
{
    public static CL_UIManager instance;
    public string description;

    void Awake() => instance = this;

    public void SetDescription(string text) => description = text;

    [System.NonSerialized] public Dictionary<string, float> vignettes = new Dictionary<string, float>();

    /// <summary>Sets the strength of a named screen vignette (a fade, for one).</summary>
    public void SetVignette(string id, float amount) => vignettes[id] = amount;
}
