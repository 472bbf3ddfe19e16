// Stand-in for the game's tab group: an event when the tab changes.
using UnityEngine;
using UnityEngine.Events;

public class UI_TabGroup : MonoBehaviour
{
    public UnityEvent EventOnChangeTab = new UnityEvent();
}
