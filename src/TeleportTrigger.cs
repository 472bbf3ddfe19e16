/*
 * Fires once, the first time a collider belonging to an ENT_Player enters the box trigger: it
 * teleports the player to the next level and sets DeathFloorHeightPatch.HaltHeightUpdates to
 * false.
 */
using UnityEngine;
using Bralarel.WelveRel;

[RequireComponent(typeof(BoxCollider))]
public class TeleportTrigger : MonoBehaviour
{
    private bool hasTriggered;

    private void Reset()
    {
        BoxCollider boxCollider = GetComponent<BoxCollider>();
        if (boxCollider != null)
        {
            boxCollider.isTrigger = true;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (hasTriggered || other == null || other.GetComponentInParent<ENT_Player>() == null) return;

        hasTriggered = true;
        EndlessConfiguration.TeleportPlayerToNextLevel(new string[] { "" });
        EndlessConfiguration.DeathFloorHeightPatch.HaltHeightUpdates = false;
    }
}
