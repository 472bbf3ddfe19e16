// Stand-in for the game's audio manager: nothing is heard here.
using UnityEngine;

public class AudioManager : MonoBehaviour
{
    public static void PlaySound(AudioClip clip, Vector3 position, float volume, float pitch, float spatialBlend, bool loop, float delay, Transform parent, string mixerGroup)
    {
    }
}
