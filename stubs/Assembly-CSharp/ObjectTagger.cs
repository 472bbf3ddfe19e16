// Stand-in for the game's tag list on an object (what kinds of thing it counts as).
using System.Collections.Generic;
using UnityEngine;

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();

    public void AddTag(string tag)
    {
        if (!tags.Contains(tag)) tags.Add(tag);
    }
}
