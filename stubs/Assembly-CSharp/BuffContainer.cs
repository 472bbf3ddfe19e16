// Stand-in for the game's set of buffs applied together.
using System;
using System.Collections.Generic;

[Serializable]
public class BuffContainer
{
    public string id;
    public List<Buff> buffs = new List<Buff>();

    [Serializable]
    public class Buff
    {
        public string id;
        public float amount;
    }
}
