// Stand-in for the game's physics prop entity.
using UnityEngine;

public class CL_Prop : GameEntity
{
    public bool canInteract = true;
}
