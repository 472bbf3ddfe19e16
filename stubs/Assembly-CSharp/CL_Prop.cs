// Stand-in for the game's physics prop entity.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class CL_Prop : GameEntity
{
    public bool canInteract = true;
    public UnityEvent onGrabEvent, onDropEvent, onDamage, onKill, unstickEvent;
    public bool canCatchFire = true;
    public List<PropAudioEffect> hitSounds, dragSounds, breakSounds, unstickSounds, damageSounds;
    public float holdDistance = 1f;
    public float volume = 1f;
    public float dragVolume = 1f;

    /// <summary>A sound the prop plays between its velocities.</summary>
    [Serializable]
    public class PropAudioEffect
    {
        public string name;
        public float minVelocity, maxVelocity, minPitch, maxPitch, maxVolume;
        public List<AudioClip> clip;
    }
}
