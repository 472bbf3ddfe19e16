// Stand-in for the game's face denizen: the faces the game keeps track of.
using System.Collections.Generic;

public class DEN_Face : GameEntity
{
    public static List<DEN_Face> faces = new List<DEN_Face>();

    public static void AddFaceInstance(DEN_Face face) => faces.Add(face);
    public static void RemoveFaceInstance(DEN_Face face) => faces.Remove(face);
}
