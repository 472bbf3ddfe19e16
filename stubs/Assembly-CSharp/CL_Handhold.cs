// Stand-in for the game's handhold, something a hand grabs and hangs from.
using System.Collections.Generic;
using UnityEngine.Events;

public class CL_Handhold : GameEntity
{
    public UnityEvent activeEvent;
    public UnityEvent stopEvent;
    public UnityEvent hammerEvent;
    public bool secure;
    public float secureAmount;
    public bool active;
    public List<HandholdModule> modules = new List<HandholdModule>();
    public bool useSharedHandholdMaterial;
    public float jumpMult = 1f;
    public float velocityMult = 1f;
    public bool dropOnInactive = true;

    /// <summary>The game sets the handhold up here.</summary>
    public void Initialize()
    {
    }

    /// <summary>A hand grabs the handhold, which fires its active event.</summary>
    public void Interact(ENT_Player.Hand hand)
    {
        hand.grabTarget = this;
        activeEvent?.Invoke();
    }
}
