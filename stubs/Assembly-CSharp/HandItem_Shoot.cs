// Stand-in for the game's hand item that shoots projectiles.
using UnityEngine;

public class HandItem_Shoot : HandItem
{
    public Animator anim;
    public GameObject projectile;
    public float shootSpeed;
    public bool useAmmo;
    public bool canReload;
    public bool destroyItemAfterShoot;
}
