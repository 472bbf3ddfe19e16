// Stand-in for the game's score screen shown at the end of a run.
using UnityEngine;

public class UI_ScoreScreen : MonoBehaviour
{
    public string deathText;
    public TMPro.TMP_Text tipText;

    public void SetDeathText(string text)
    {
        deathText = text;
    }
}
