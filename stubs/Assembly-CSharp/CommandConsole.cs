// Stand-in for the game's command console: the lines logged to it.
using System.Collections.Generic;

public static class CommandConsole
{
    public static List<string> lines = new List<string>();

    public static void Log(string line) => lines.Add(line);
}
