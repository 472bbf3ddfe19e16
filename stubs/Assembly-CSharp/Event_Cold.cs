// Stand-in for the game's cold event (snow and the freezing debuff): whether it is running, and its effects.
using UnityEngine;

public class Event_Cold : MonoBehaviour
{
    static Event_Cold instance;
    static bool eventActive;
    public ParticleSystem snowEffect;
    public ParticleSystem blizzardSnow;
    public AudioSource blizzardAudio;

    void Awake()
    {
        instance = this;
    }

    public static bool IsActive() => eventActive;

    public static void SetEventStatus(bool b) => eventActive = b;
}
