// Stand-in for the game's perk page, which draws perks for the player to choose from.
using System.Collections.Generic;
using UnityEngine;

public class App_PerkPage : MonoBehaviour
{
    public PerkPageType perkPageType;

    public enum PerkPageType { Standard, Experimental }

    /// <summary>One perk of the list at random, or null from an empty list.</summary>
    public Perk GetRandomPerk(List<Perk> perkList) => perkList.Count == 0 ? null : perkList[Random.Range(0, perkList.Count)];
}
