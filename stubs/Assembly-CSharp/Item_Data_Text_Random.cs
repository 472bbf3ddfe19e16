// Stand-in for the game's item data module that gives an item one of its texts at random.
using System;
using System.Collections.Generic;

[Serializable]
public class Item_Data_Text_Random : Item_Data
{
    public List<string> strings = new List<string>();
}
