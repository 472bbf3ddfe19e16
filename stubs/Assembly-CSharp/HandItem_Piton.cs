// Stand-in for the game's piton hand item, which places its piton where it hits a wall.
using UnityEngine;

public class HandItem_Piton : HandItem
{
    public GameObject pitonWorldObject;

    /// <summary>The piton hits a wall: a piton is placed at the hit, facing out of the wall.</summary>
    public void PitonHit(RaycastHit hit)
    {
        Object.Instantiate(pitonWorldObject, hit.point, Quaternion.LookRotation(hit.normal));
    }
}
