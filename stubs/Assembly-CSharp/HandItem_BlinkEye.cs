// Stand-in for the game's blink eye, which blinks the player up to its distance.
public class HandItem_BlinkEye : HandItem
{
    public float blinkDistance;
}
