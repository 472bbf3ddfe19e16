// Stand-in for the game's barnacle tongue modules: the tongues a barnacle reaches out with and their tuning.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Barnacle_Tongue_Interface_Module
{
    [NonSerialized] protected DEN_Barnacle barnacle;

    public virtual void Initialize(DEN_Barnacle b) => barnacle = b;
}

[Serializable]
public class Barnacle_Tongue_Interface_Module_Basic : Barnacle_Tongue_Interface_Module
{
    public List<Barnacle_Tongue_Basic> tongues = new List<Barnacle_Tongue_Basic>();
    public float tongueScatter;
    public float scanDistance;
    public float tongueAimTime;
    public float tongueSpeed;
}

[Serializable]
public class Barnacle_Tongue_Basic
{
    public Transform tongue;
    public bool canReachForAir;

    /// <summary>The game readies the tongue for its barnacle's interface here.</summary>
    public void Initialize(Barnacle_Tongue_Interface_Module_Basic tongueInterface)
    {
    }
}
