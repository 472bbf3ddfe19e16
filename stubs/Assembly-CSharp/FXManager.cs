// Stand-in for the game's effects manager: the corruption height and the lamps it lights with.
using System.Collections.Generic;
using UnityEngine;

public class FXManager : MonoBehaviour
{
    public static FXManager fxMan;
    public float corruptionHeight;
    public List<CL_Lamp> lamps = new List<CL_Lamp>();

    void Awake()
    {
        fxMan = this;
    }

    public void AddLamp(CL_Lamp lamp) => lamps.Add(lamp);
}
