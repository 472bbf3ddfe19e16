// Stand-in for the game's set of buffs applied together, with how long they last.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class BuffContainer
{
    public string id;
    public string desc;
    public List<Buff> buffs = new List<Buff>();
    public float loseRate;
    public bool loseRateEffectedByPerks;
    public bool loseOverTime;
    public float buffTime;
    public float multiplier;

    /// <summary>A copy that shares this container's buff list.</summary>
    public BuffContainer CopyBuffContainer() => (BuffContainer)MemberwiseClone();

    /// <summary>The game readies the container before it is applied: it starts with its full time.</summary>
    public void Initialize() => buffTime = 1f;

    /// <summary>A container that loses over time wears down by loseRate a second; true once its time is up.</summary>
    public bool Update()
    {
        if (!loseOverTime) return false;
        buffTime -= loseRate * Time.deltaTime;
        return buffTime <= 0f;
    }

    [Serializable]
    public class Buff
    {
        public string id;
        public float amount;
        public float maxAmount;
    }
}
