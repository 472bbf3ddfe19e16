// Stand-in for the game's item as it lies in the world (the entity that holds an Item's data).
using UnityEngine;

public class Item_Object : GameEntity
{
}
