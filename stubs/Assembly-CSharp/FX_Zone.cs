// Stand-in for the game's effect zone: how strongly its effect shows.
using UnityEngine;

public class FX_Zone : MonoBehaviour
{
    public float amount = 1f;

    public void FadeTo(float target) => amount = target;
}
