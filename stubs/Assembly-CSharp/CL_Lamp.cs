// Stand-in for the game's lamp: its light's colour, range, angle and whether it is on.
using System.Collections.Generic;
using UnityEngine;

public class CL_Lamp : MonoBehaviour
{
    public static List<CL_Lamp> effectorLamps = new List<CL_Lamp>();
    public float range = 10f;
    public float bypassLightmap;
    public bool lampActive = true;
    public bool isEffector;
    public Color color = Color.white;
    public float angle = 360f;
    public float intensity = 1f;

    public void SetColor(Color c) => color = c;
    public void SetAngle(float a) => angle = a;

    /// <summary>Fades the lamp to the given intensity at once.</summary>
    public void InstantFade(float target) => intensity = target;
}
