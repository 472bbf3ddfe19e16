// Stand-in for the game's player entity: its two hands and its perks.
using System.Collections.Generic;
using UnityEngine;

public class ENT_Player : GameEntity
{
    public static ENT_Player playerObject;
    public Camera cam;
    public Hand[] hands = { new Hand { id = 0 }, new Hand { id = 1 } };
    [System.NonSerialized] List<Perk> perks = new List<Perk>();
    [System.NonSerialized] List<Perk> oldPerks = new List<Perk>();
    float gravityMult = 1f;
    /// <summary>How fast the player falls: each frame's Movement adds gravity (9.81) times gravityMult and 1 + addGravity.</summary>
    [System.NonSerialized] public float fallSpeed;

    public static ENT_Player GetPlayer() => playerObject;

    void Awake()
    {
        playerObject = this;
        foreach (Hand hand in hands) hand.player = this;
    }

    /// <summary>Every frame the player moves and its perks' modules run.</summary>
    void Update()
    {
        Movement();
        foreach (Perk perk in perks.ToArray())
            foreach (PerkModule module in perk.modules) module.Update();
    }

    /// <summary>The game moves the player here; the stand-in only lets it fall faster by gravity times gravityMult and its gravity buff.</summary>
    void Movement() => fallSpeed += 9.81f * gravityMult * (1f + curBuffs.GetBuff("addGravity")) * Time.deltaTime;

    public Perk GetPerk(string id) => perks.Find(perk => perk.id == id);

    /// <summary>The perks the player has lost.</summary>
    public List<Perk> GetOldPerks() => oldPerks;

    /// <summary>Gives the player stacks of a perk: a new perk is a copy of the asset, with its buff and modules started;
    /// a perk the player has gains stacks if it stacks, up to its limit.</summary>
    public void AddPerk(Perk perk, int amount, bool firstTime)
    {
        Perk owned = GetPerk(perk.id);
        bool added = owned == null;
        if (added)
        {
            owned = Instantiate(perk);
            owned.stackAmount = 0;
            perks.Add(owned);
        }
        else if (!owned.canStack) return;
        owned.stackAmount = Mathf.Min(owned.stackAmount + amount, Mathf.Max(owned.maxStacks, 1));
        if (added && owned.buff != null) Buff(owned.buff);
        foreach (PerkModule module in owned.modules)
        {
            if (added) module.Initialize(owned, firstTime);
            module.AddModule(amount, firstTime);
        }
    }

    /// <summary>Takes one stack of the perk away, or all of them; a perk with no stacks left is lost.</summary>
    public void RemovePerk(string id, bool removeAll)
    {
        Perk owned = GetPerk(id);
        if (owned == null) return;
        owned.stackAmount = removeAll ? 0 : owned.stackAmount - 1;
        if (owned.stackAmount > 0) return;
        perks.Remove(owned);
        oldPerks.Add(owned);
        if (owned.buff != null) curBuffs.currentBuffs.Remove(owned.buff);
        foreach (PerkModule module in owned.modules) module.OnDestroy(owned);
    }

    [System.NonSerialized] public bool cutsceneMode;
    [System.NonSerialized] public float speedMult = 1f;

    public void Teleport(Vector3 position) => transform.position = position;

    /// <summary>Moves the player, turned to the rotation; the last argument keeps the player's speed.</summary>
    public void Teleport(Vector3 position, Quaternion rotation, bool keepVelocity)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (!keepVelocity) velocity = Vector3.zero;
    }

    public void SetPlayerRotation(Vector3 euler) => transform.eulerAngles = euler;
    public void SetCutsceneMode(bool b) => cutsceneMode = b;
    public void SetSpeedMult(float mult) => speedMult = mult;

    /// <summary>The hand stops what it is doing and lets go.</summary>
    public void StopInteraction(int hand, string reason, bool force)
    {
        hands[hand].grabTarget = null;
    }

    /// <summary>The hand lets go of the prop it holds.</summary>
    public void DropGrabbedProp(int hand)
    {
        hands[hand].grabTarget = null;
    }

    /// <summary>The player dies; the game manager ends the run with the kind of death.</summary>
    public void Kill(string type, Damageable.DamageInfo damageInfo)
    {
        CL_GameManager.gMan.Die(type);
    }

    /// <summary>The game's per-frame upkeep of a hand's grip and grab delay; the stand-in changes nothing here.</summary>
    public void HandStamina(Hand curhand)
    {
    }

    public class Hand
    {
        public int id;
        public float gripStrength = 1f;
        public float grabWait;
        /// <summary>What the hand holds.</summary>
        public GameEntity grabTarget;
        /// <summary>The hand's place in the inventory, with the item it holds.</summary>
        public Inventory.ItemHand inventoryHand;
        public Transform handModel;
        public SpriteRenderer handSprite;
        public SpriteRenderer handForegroundSprite;
        internal ENT_Player player;
        bool locked;

        public Hand() { inventoryHand = new Inventory.ItemHand { hand = this }; }

        public ENT_Player GetPlayer() => player;
        public Hand GetOtherHand() => player == null ? null : player.hands[1 - id];
        public HandItem GetHandItem() => inventoryHand.currentItem == null ? null : inventoryHand.currentItem.GetHandItem();
        public bool IsLocked() => locked;
        public void SetLocked(bool value) => locked = value;

        /// <summary>Grip is kept between none and full.</summary>
        public void SetGripStrength(float value) => gripStrength = Mathf.Clamp01(value);

        public void DamageGripStrength(float amount) => gripStrength -= amount;

        public void SetSprite(Sprite background, Sprite foreground)
        {
            if (handSprite != null) handSprite.sprite = background;
            if (handForegroundSprite != null) handForegroundSprite.sprite = foreground;
        }

        public void SetSortingOrder(int background, int foreground)
        {
            if (handSprite != null) handSprite.sortingOrder = background;
            if (handForegroundSprite != null) handForegroundSprite.sortingOrder = foreground;
        }
    }
}
