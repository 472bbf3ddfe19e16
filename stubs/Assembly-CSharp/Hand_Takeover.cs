// Stand-in for the game's hand takeover, which shows a hand item's pose in a hand by blending its renderer in.
using UnityEngine;

public class Hand_Takeover : MonoBehaviour
{
    public HandItem handBase;
    public bool oppositeHand;
    public bool disableWhenNotGrounded;
    public bool disableWhenGrasping;
    public bool disableWhenSprinting;
    public SpriteRenderer backgroundRenderer;
    public float blend;

    /// <summary>The pose shows while it is blended in at all.</summary>
    public void LateUpdate()
    {
        if (backgroundRenderer != null) backgroundRenderer.gameObject.SetActive(blend > 0f);
    }
}
