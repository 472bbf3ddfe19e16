// Stand-in for the game's timed destroy: its object is destroyed when the time has run.
using UnityEngine;

public class UT_DestroyAfterTime : MonoBehaviour
{
    public float time = 1f;

    void Start() => Destroy(gameObject, time);
}
