/*
 * After scripts at the default order have run, forces the held item's X scale positive each frame
 * while it sits in hand 0, repeating the correction made when the item enters that hand.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

[UnityEngine.DefaultExecutionOrder(10000)]
public sealed class InjectorLeftHandAnimationFix : UnityEngine.MonoBehaviour
{
    public HandItem HandItem;

    private void LateUpdate()
    {
        if (this.HandItem == null
            || this.HandItem.hand == null
            || this.HandItem.hand.id != 0)
        {
            return;
        }

        Vector3 scale = this.HandItem.transform.localScale;
        scale.x = Mathf.Abs(scale.x);
        this.HandItem.transform.localScale = scale;
    }
}
