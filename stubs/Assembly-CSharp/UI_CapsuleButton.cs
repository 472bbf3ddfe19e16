// Stand-in for the game's capsule button: the achievement that unlocks it.
using UnityEngine;

public class UI_CapsuleButton : MonoBehaviour
{
    public string unlockAchievement;
}
