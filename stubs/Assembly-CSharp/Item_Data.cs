// Stand-in for the game's base class of an item's data module.
using System;

[Serializable]
public class Item_Data
{
}
