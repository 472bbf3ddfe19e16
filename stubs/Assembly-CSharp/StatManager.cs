// Stand-in for the game's stat manager, which holds the score screen.
using UnityEngine;

public class StatManager : MonoBehaviour
{
    public UI_ScoreScreen scoreScreen;

    public UI_ScoreScreen GetScoreScreen(bool win) => scoreScreen;
}
