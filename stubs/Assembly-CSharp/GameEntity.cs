// Stand-in for the game's base class of everything that lives in a level (player, items, props, denizens).
using System.Collections.Generic;
using UnityEngine;

public class GameEntity : MonoBehaviour
{
    public string entityPrefabID;
    public bool damageable;
    public float health;
    public float maxHealth;
    public bool dead;
    public bool spawnWithBounds;
    public EntityBuff curBuffs = new EntityBuff();
    /// <summary>Every live entity, as the game keeps them.</summary>
    public static List<GameEntity> entities = new List<GameEntity>();
    /// <summary>The sum of the pushes the entity has taken (the stand-in moves nothing with it).</summary>
    [System.NonSerialized] public Vector3 velocity;
    /// <summary>What holds on to the entity (a barnacle's tongue, for one).</summary>
    [System.NonSerialized] internal List<Grappler> grapplers = new List<Grappler>();

    public void Buff(BuffContainer buff) => curBuffs.currentBuffs.Add(buff);

    /// <summary>Takes away every buff container with this id.</summary>
    public void RemoveBuff(string id) => curBuffs.currentBuffs.RemoveAll(buff => buff.id == id);

    public void RemoveBuff(BuffContainer buff) => curBuffs.RemoveBuffContainer(buff);

    public void AddForce(Vector3 force, string source) => velocity += force;

    public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();

    void OnEnable() => entities.Add(this);
    void OnDisable() => entities.Remove(this);

    /// <summary>The buff containers an entity carries.</summary>
    public class EntityBuff
    {
        public List<BuffContainer> currentBuffs = new List<BuffContainer>();

        public bool HasBuffContainer(string id) => currentBuffs.Exists(buff => buff.id == id);
        public void RemoveBuffContainer(string id) => currentBuffs.RemoveAll(buff => buff.id == id);
        public void RemoveBuffContainer(BuffContainer buff) => currentBuffs.Remove(buff);

        /// <summary>The summed amount of every buff with this id across the containers.</summary>
        public float GetBuff(string id)
        {
            float amount = 0f;
            foreach (BuffContainer container in currentBuffs)
                foreach (BuffContainer.Buff buff in container.buffs)
                    if (buff.id == id) amount += buff.amount;
            return amount;
        }
    }

    public Rigidbody GetRigidbody() => GetComponent<Rigidbody>();

    /// <summary>The entity takes the hit's amount off its health; the plug-in's patches run around it.</summary>
    public void Damage(Damageable.DamageInfo info)
    {
        health -= info.amount;
    }
}
