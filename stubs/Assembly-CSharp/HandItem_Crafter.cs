// Stand-in for the game's crafting hand item (the craft cube): while the player holds entities up to it, it tries
// to craft them every frame, unless the inventory is open.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HandItem_Crafter : HandItem
{
    public List<Craft_Base> craftables = new List<Craft_Base>();
    public float craftTimer;
    public bool limitToItems;
    public bool allowCrafting = true;
    public int pickupMask;
    public List<string> tagWhitelist = new List<string>();
    public List<string> tagBlacklist = new List<string>();
    public AudioSource audioCraftLoop;
    public ParticleSystem craftParticles;
    public UT_AudioClipHandler clipHandler;
    List<GameEntity> pickedupEntities = new List<GameEntity>();
    bool isPickingUp;

    /// <summary>The crafter takes hold of the entity, unless one of its tags is blacklisted.</summary>
    public void PickUp(GameEntity entity)
    {
        ObjectTagger tagger = entity.GetTagger();
        if (tagger != null && tagger.tags.Exists(tagBlacklist.Contains)) return;
        isPickingUp = true;
        if (!pickedupEntities.Contains(entity)) pickedupEntities.Add(entity);
    }

    void Update()
    {
        if (!isPickingUp || !allowCrafting || Inventory.instance != null && Inventory.instance.IsShowingInventory()) return;
        pickedupEntities.RemoveAll(entity => entity == null);
        TryCraft();
    }

    /// <summary>The game crafts the held entities into one of its craftables here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryCraft()
    {
    }

    /// <summary>The crafter lets go of what it holds.</summary>
    public override void StopUse()
    {
        isPickingUp = false;
        pickedupEntities.Clear();
    }
}
