// Stand-in for the game TCG-CArd.exe (a Godot game, which is not here): it notes in spiel-start.txt
// beside itself that it started, with its arguments and working folder, stays a few seconds as a
// running game would, and ends.
using System;
using System.IO;
using System.Threading;

internal static class Spiel
{
    private static void Main(string[] args)
    {
        string datei = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spiel-start.txt");
        File.AppendAllText(datei, DateTime.Now.ToString("s") + " gestartet, Argumente: [" + string.Join("] [", args)
                                  + "], Ordner: " + Environment.CurrentDirectory + Environment.NewLine);
        Thread.Sleep(5000);
    }
}
