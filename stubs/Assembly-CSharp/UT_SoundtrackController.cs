// Stand-in for the game's soundtrack controller: the song it plays.
using UnityEngine;

public class UT_SoundtrackController : MonoBehaviour
{
    public AudioClip playing;

    public void PlaySongAsset(AudioClip clip) => playing = clip;
}
