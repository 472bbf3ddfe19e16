// Stand-in for the game's sound player on an object, which plays its sounds by key; nothing is heard.
using UnityEngine;

public class UT_AudioClipHandler : MonoBehaviour
{
    public void PlaySound(string key)
    {
    }
}
