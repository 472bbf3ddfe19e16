// Stand-in for the game's projectile: it flies straight at the speed it was given; hits are not simulated.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float damage;
    public List<string> damageTags = new List<string>();
    public Action<Projectile, RaycastHit, GameEntity> _OnProjectileHit;
    Vector3 velocity;
    Item sourceItem;

    public void Initialize(Vector3 velocity, ENT_Player player, Item item)
    {
        this.velocity = velocity;
        sourceItem = item;
    }

    void Update()
    {
        transform.position += velocity * Time.deltaTime;
    }
}
