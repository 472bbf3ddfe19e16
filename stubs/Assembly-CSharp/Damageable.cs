// Stand-in for the game's damage interface and the description of one hit.
using System.Collections.Generic;
using UnityEngine;

public interface Damageable
{
    public class DamageInfo
    {
        public float amount;
        public GameEntity sourceEntity;
        public GameObject sourceObject;
        public List<string> tags = new List<string>();

        public bool HasTag(string tag) => tags.Contains(tag);
    }
}
