// Stand-in for the game's handhold (a point the player can grab).
using UnityEngine;
using UnityEngine.Events;

public class CL_Handhold : MonoBehaviour
{
    public UnityEvent activeEvent;
    public UnityEvent stopEvent;
    public UnityEvent hammerEvent;
    public bool secure;
    public float secureAmount;
    public bool active;

    /// <summary>The game sets the handhold up here.</summary>
    public void Initialize()
    {
    }
}
