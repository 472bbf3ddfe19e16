// Stand-in for the game's item data (what an item is, carried between the world, the hands and the bag).
using System;

[Serializable]
public class Item
{
}
