// Stand-in for the game's hand item that shoots (guns, rebar and the like), with its ammunition.
using UnityEngine;

public class HandItem_Shoot : HandItem
{
    public GameObject projectile;
    public float shootSpeed;
    public bool useAmmo;
    public bool canReload;
    public bool destroyItemAfterShoot;
    public bool dropOnlyItemAfterShoot;
    public float recoil;
    public string ammoAnimationIntegerName;

    public int maxAmmo;
    public int fillAmountPerAmmo;
    [SerializeField] int ammo;

    public override void Initialize(Item i, ENT_Player.Hand h) => base.Initialize(i, h);

    public int GetMaxAmmo() => maxAmmo;

    /// <summary>The game's per-frame upkeep of the weapon; the stand-in changes nothing here.</summary>
    void Update()
    {
    }

    /// <summary>The game fires here; the plug-in's patches run after it.</summary>
    public void Shoot()
    {
    }

    public void Recharge() => ammo = maxAmmo;
}
