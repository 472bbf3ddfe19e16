// Stand-in for the game's hand item parts: interaction modules, cosmetics and simple use modules.
using System;
using UnityEngine;

[Serializable]
public class Item_InteractionModule
{
}

public class Cosmetic_Item : MonoBehaviour
{
}

[Serializable]
public class SimpleModule
{
}
