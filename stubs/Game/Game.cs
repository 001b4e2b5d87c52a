// Stands in for the game, a host program that is not rebuilt here: it plays nothing, it only
// records what the launcher started it with, in APPDATA (the Saves folder), and prints it.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        string appdata = Environment.GetEnvironmentVariable("APPDATA") ?? "";
        string record = "dir=" + Environment.CurrentDirectory + "\n";
        foreach (string a in args) record += "arg=" + a + "\n";
        record += "APPDATA=" + appdata + "\n";
        File.WriteAllText(Path.Combine(appdata, "game-started.txt"), record);
        Console.Write(record);
    }
}
