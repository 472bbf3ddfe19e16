// Stand-in for the game's simple animator controller: sets animator bools from "name:value" strings.
using UnityEngine;

public class UT_SimpleAnimatorController : MonoBehaviour
{
    public Animator animator;

    public void SetAnimatorBool(string setting)
    {
        string[] parts = setting.Split(':');
        if (animator != null && parts.Length == 2) animator.SetBool(parts[0], bool.Parse(parts[1]));
    }
}
