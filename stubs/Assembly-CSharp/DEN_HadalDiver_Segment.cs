// Stand-in for a segment of the game's hadal diver.
using UnityEngine;

public class DEN_HadalDiver_Segment : MonoBehaviour
{
    public Transform endLocator;
}
