// The example host's steps for the Prototype course and the wishbone.
using System;
using System.Linq;
using StandIn;
using UnityEngine;

public static partial class Program
{
    /// <summary>The player enters a Prototype level (the engine's random numbers seeded), then takes the level's wishbone in the
    /// right hand, holds it for two seconds and uses it.</summary>
    static void PrototypeCourse(ENT_Player player, Inventory inventory)
    {
        Placeholders.AddPrototypeContent();
        UnityEngine.Random.InitState(1);
        M_Level level = Placeholders.Level("Omicron-Prototype-1", Quaternion.identity, Quaternion.identity);
        level.OnEnter();
        Transform[] pieces = level.transform.Cast<Transform>().ToArray();
        Console.WriteLine($"Prototype course: {pieces.Length} pieces under the level, {level.GetComponentsInChildren<ProximityChildActivator>().Length} hidden handholds, " +
            $"win cube at height {level.GetComponentsInChildren<CL_Handhold>().Single(h => h.name == "Cube").transform.position.y:F1}, top piece at {pieces.Max(p => p.position.y):F1}");
        inventory.AddItemToHand(level.transform.Find("Item_Wishbone").GetComponent<Item_Object>().itemData, player.hands[1]);
        Engine.Run(2.1f, 0.1f);
        var wishbone = (HandItem_Wishbone)player.hands[1].GetHandItem();
        string sprite = wishbone.targetRenderer.sprite.name;
        wishbone.Use();
        var placed = (CL_Handhold)player.hands[1].grabTarget;
        Console.WriteLine($"Wishbone held 2 s shows {sprite}; used, the right hand grabs {placed.name} (jump boost {((HandholdModule_JumpBoost)placed.modules[0]).jumpBoost}) " +
            $"and holds {player.hands[1].inventoryHand.currentItem?.prefabName ?? "nothing"}");
    }
}
