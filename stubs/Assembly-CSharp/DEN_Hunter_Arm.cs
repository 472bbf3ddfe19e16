// Stand-in for the game's hunter arm: a chain of bones that the game bends toward a target.
using System.Collections.Generic;
using UnityEngine;

public class DEN_Hunter_Arm : MonoBehaviour
{
    public List<Transform> armSegments;
    public Transform endTransform;

    /// <summary>The game aims the arm at the position, with the given up direction, here.</summary>
    public void SetTargetPosition(Vector3 position, Vector3 up)
    {
    }

    /// <summary>The game bends the bones so that their end reaches the target here.</summary>
    public void Solve(List<Transform> bones, Vector3 target, int iterations, float weight)
    {
    }

    /// <summary>The game turns the bones' bending plane to the pole normal here.</summary>
    public static void ApplyPoleNormal(List<Transform> bones, Vector3 poleNormal, float weight)
    {
    }
}
