// The example host: loads the plug-in as BepInEx would, then plays the game's calls and prints what the plug-in changed.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "WelveRel.dll"));

        var gamemode = ScriptableObject.CreateInstance<M_Gamemode>();
        gamemode.Initialize();
        Console.WriteLine($"Gamemode initialised: allowLeaderboardScoring={gamemode.allowLeaderboardScoring}, " +
            $"allowCheatedScores={gamemode.allowCheatedScores}, allowAchievements={gamemode.allowAchievements}");
    }
}
