/*
 * Defines infused-stone ammo: RockComponent holds a stone's id, ammo amount, color and fire
 * callback, and Item_Stoner_Rock is the shoot item that hands firing to Stoner. Configure sets
 * values directly with an amount of at least 1, so 0 becomes 1; Resolve overwrites them from
 * Stoner's registry when the id is found and otherwise keeps them.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>Data describing one stackable infused-stone ammo item.</summary>
public class RockComponent : MonoBehaviour
{
    public string rockId;
    public int ammoAmount = 1;
    public Color color = Color.white;
    /// <summary>
    /// Unity does not copy NonSerialized fields on Instantiate, so a copied stone needs Configure
    /// or Resolve to set the callback again.
    /// </summary>
    [NonSerialized] public Action<HandItem_Shoot, RockComponent> OnFire;

    public void Configure(string id, int amount, Color rockColor,
        Action<HandItem_Shoot, RockComponent> fire)
    {
        this.rockId = id;
        this.ammoAmount = Mathf.Max(1, amount);
        this.color = rockColor;
        this.OnFire = fire;
    }

    public void Resolve()
    {
        Stoner.RockDefinition definition;
        if (Stoner.TryGetRock(this.rockId, out definition))
        {
            this.ammoAmount = definition.AmmoAmount;
            this.color = definition.Color;
            this.OnFire = definition.OnFire;
        }
    }
}

/// <summary>
/// Shoot-type hand item used for stoner ammo.
/// </summary>
public class Item_Stoner_Rock : HandItem_Shoot
{
    public override void Use()
    {
        // Replaces the base Use entirely, since base.Use is never called.
        Stoner.Fire(this);
    }
}
