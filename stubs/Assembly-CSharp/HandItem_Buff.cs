// Stand-in for the game's hand item that buffs the player when activated (injectors and the like).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class HandItem_Buff : HandItem
{
    public BuffContainer buff;
    public bool useSecondaryBuffs;
    public List<BuffContainer> secondaryBuffs = new List<BuffContainer>();

    /// <summary>Gives the player the buff, and the secondary buffs when they are used.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate()
    {
        ENT_Player player = hand == null ? null : hand.GetPlayer();
        if (player == null) return;
        Apply(player, buff);
        if (useSecondaryBuffs) foreach (BuffContainer secondary in secondaryBuffs) Apply(player, secondary);
    }

    static void Apply(ENT_Player player, BuffContainer container)
    {
        if (container == null) return;
        container.Initialize();
        player.Buff(container);
    }
}
