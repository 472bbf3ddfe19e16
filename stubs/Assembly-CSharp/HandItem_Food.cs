// Stand-in for the game's food hand item: eating it restores the hand's grip and may buff the player.
using System.Runtime.CompilerServices;

public class HandItem_Food : HandItem
{
    public BuffContainer buff;
    public bool useBuff;
    public float gripAmountAdded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Eat()
    {
        if (hand == null) return;
        hand.SetGripStrength(hand.gripStrength + gripAmountAdded);
        if (!useBuff || buff == null || hand.GetPlayer() == null) return;
        buff.Initialize();
        hand.GetPlayer().Buff(buff);
    }
}
