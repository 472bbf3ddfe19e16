// Stand-in for the game's handhold, something a hand grabs and hangs from.
public class CL_Handhold : GameEntity
{
    /// <summary>A hand grabs the handhold.</summary>
    public void Interact(ENT_Player.Hand hand) => hand.grabTarget = this;
}
