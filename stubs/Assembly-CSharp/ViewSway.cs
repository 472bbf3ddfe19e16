// Stand-in for the game's view sway of a hand item: its parameters.
using System;
using UnityEngine;

public class ViewSway : MonoBehaviour
{
    public ViewSwayParameters parameters;

    [Serializable]
    public class ViewSwayParameters
    {
    }
}
