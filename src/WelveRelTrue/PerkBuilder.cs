/*
 * Collects a perk's settings through chained calls that each return the same builder, then Build
 * creates a new Perk ScriptableObject from them. The first WithBuff call creates one
 * BuffContainer, and every later WithBuff call adds to it. The single-buff overload can also make
 * that container wear off over time. Build copies the module list but gives each built perk the
 * same container object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelveRelTrue
{
    // Builds a game Perk step by step: its text, how it stacks, the buffs it gives and its modules.
    public sealed class PerkBuilder
    {
        private readonly string id;
        private readonly string title;
        private string description = "";
        private bool stackable;
        private int maxStacks = 1;
        private BuffContainer buff;
        private readonly List<PerkModule> modules = new List<PerkModule>();

        public sealed class BuffDefinition
        {
            public string Id;
            public float Amount;
            /// <summary>A negative value means "use Amount".</summary>
            public float MaxAmount;
        }

        public PerkBuilder(string id, string title)
        {
            this.id = id;
            this.title = title;
        }

        public static BuffDefinition Buff(string id, float amount, float maxAmount = -1f)
        {
            return new BuffDefinition { Id = id, Amount = amount, MaxAmount = maxAmount };
        }

        public PerkBuilder WithDescription(string text)
        {
            description = text;
            return this;
        }

        public PerkBuilder WithStacking(bool canStack, int stackLimit = 100)
        {
            stackable = canStack;
            // A perk that can't stack always gets a limit of 1, whatever stackLimit was passed.
            maxStacks = canStack ? stackLimit : 1;
            return this;
        }

        // The buffs are held while the perk is, in one container with this id.
        public PerkBuilder WithBuff(string buffId, params BuffDefinition[] buffs)
        {
            // The container is created only once, so later calls append to its buff list, and the
            // last buffId given wins.
            if (buff == null) buff = new BuffContainer { buffTime = 1f, multiplier = 1f };
            buff.id = buffId;
            // A negative MaxAmount becomes Amount, so Buff("x", 2f) stores amount 2 and maxAmount
            // 2.
            foreach (BuffDefinition definition in buffs)
                buff.buffs.Add(new BuffContainer.Buff { id = definition.Id, amount = definition.Amount,
                    maxAmount = definition.MaxAmount < 0f ? definition.Amount : definition.MaxAmount });
            return this;
        }

        // One buff of this type; a positive duration in seconds makes it wear off, -1 keeps it.
        public PerkBuilder WithBuff(string buffId, string type, float value, float duration = -1f)
        {
            WithBuff(buffId, Buff(type, value));
            if (duration > 0f)
            {
                buff.loseOverTime = true;
                // The container's time runs down from 1 at loseRate per second, so a duration of
                // 10 gives 0.1 and wears off after about 10 seconds.
                buff.loseRate = 1f / duration;
            }
            return this;
        }

        public PerkBuilder AddModule(PerkModule module)
        {
            modules.Add(module);
            return this;
        }

        public Perk Build()
        {
            Perk perk = ScriptableObject.CreateInstance<Perk>();
            perk.name = id;
            perk.id = id;
            perk.title = title;
            perk.description = description;
            perk.canStack = stackable;
            perk.maxStacks = maxStacks;
            perk.stackAmount = 1;
            perk.buff = buff;
            // Copied, so modules added to the builder after Build don't reach this perk.
            perk.modules = new List<PerkModule>(modules);
            return perk;
        }
    }
}
