// Stand-in for the game's hand sprite controller, which names the sprite a hand part shows.
using UnityEngine;

public class Hand_SpriteController : MonoBehaviour
{
    public bool allowGlobalMaterialAssignments;
    public bool allowCustomStaminaColor;
    public string spriteName;
}
