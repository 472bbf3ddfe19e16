// Stand-in for the game's face denizen: the faces the game keeps track of.
using System.Collections.Generic;

public class DEN_Face : GameEntity
{
    public static List<DEN_Face> faces = new List<DEN_Face>();
    static float globalUpdateSpeedMultiplier = 1f;

    /// <summary>Every face runs at this multiple of its speed.</summary>
    public static void SetGlobalUpdateSpeedMultiplier(float m) => globalUpdateSpeedMultiplier = m;

    public static void AddFaceInstance(DEN_Face face) => faces.Add(face);
    public static void RemoveFaceInstance(DEN_Face face) => faces.Remove(face);
}
