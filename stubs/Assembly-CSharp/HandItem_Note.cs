// Stand-in for the game's note hand item, a paper the player reads.
public class HandItem_Note : HandItem
{
}
