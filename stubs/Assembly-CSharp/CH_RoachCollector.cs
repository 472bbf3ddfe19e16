// Stand-in for the game's roach collector (a bank the player fills with roaches up to a target).
using UnityEngine;

public class CH_RoachCollector : MonoBehaviour
{
    [SerializeField] int currentRoaches;
    [SerializeField] int bankTarget = 10;

    /// <summary>The game readies the collector here; the plug-in's patches run around it.</summary>
    void Start()
    {
    }

    public int GetCurrentRoaches() => currentRoaches;
    public int GetBankTarget() => bankTarget;
}
