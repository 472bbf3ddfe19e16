// Stand-in for the game's rope: its node chain and its physics and audio settings; nothing is simulated.
using UnityEngine;

public class ENV_Rope : MonoBehaviour
{
    public GameObject meshRoot;
    public Transform target;
    public float nodeDistance;
    public float gravity;
    public float drag;
    public float tightness;
    public float tightMult;
    public int constraintIterations;
    public float targetRigidbodyGravity;
    public LayerMask layerMask;
    public float grabVelocityTransfer;
    public float grabVelocityMult;
    public AudioSource swingAudio01;
    public AudioSource swingAudio02;
    public float swingAudioVolume;
    public float swingAudioVelocityMagnitude;
    public float swingAudioPitchMin;
    public float swingAudioPitchMax;
}
