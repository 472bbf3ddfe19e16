/*
 * Hides all of this object's children at start, then after a random first delay of up to three
 * seconds checks every three seconds whether the player is near, showing the children while near
 * and hiding them while far, and touching them only when that state flips.
 */
using System.Collections;
using UnityEngine;

public class ProximityChildActivator : MonoBehaviour
{
    private bool currentState = false;

    IEnumerator Start()
    {
        // Disable all children at the start
        var childCount = transform.childCount;
        for (int i = 0; i < childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(false);
        }

        yield return new WaitForSeconds(Random.Range(0f, 3f));
        var wait = new WaitForSeconds(3f);
        while (true)
        {
            ENT_Player player = ENT_Player.GetPlayer();
            if (player != null)
            {
                // Squared distance is compared, and 10000 is 100 squared, so a player 99 units
                // away counts as near.
                bool isNear = (player.gameObject.transform.position - transform.position).sqrMagnitude <= 10000f;
                if (isNear != currentState)
                {
                    currentState = isNear;

                    childCount = transform.childCount;
                    for (int i = 0; i < childCount; i++)
                    {
                        transform.GetChild(i).gameObject.SetActive(currentState);
                    }
                }
            }
            yield return wait;
        }
    }
}
