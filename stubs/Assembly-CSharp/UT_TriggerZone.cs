// Stand-in for the game's trigger zone: events run when something enters it.
using UnityEngine;
using UnityEngine.Events;

public class UT_TriggerZone : MonoBehaviour
{
    public UnityEvent onEnter = new UnityEvent();

    void OnTriggerEnter(Collider other) => onEnter.Invoke();
}
