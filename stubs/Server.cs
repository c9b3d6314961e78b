// Stand-in for the game's server TCG-CArd-Server.exe and TCG-CArd-Server.console.exe (part of the
// Godot game, which is not here). It takes what Aktualisierer.ServerStarten passes
// ([--headless] -- --port N --laden N --name "X"), starts a new server.log beside itself with a
// line naming them, then follows the lines appended to befehle.txt beside itself, logs each, and
// ends on /stop.
using System;
using System.IO;
using System.Text;
using System.Threading;

internal static class Server
{
    private static string log;

    private static void Schreiben(string text)
    {
        File.AppendAllText(log, "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + Environment.NewLine, new UTF8Encoding(false));
    }

    private static int Main(string[] args)
    {
        string ordner = AppDomain.CurrentDomain.BaseDirectory;
        log = Path.Combine(ordner, "server.log");
        string befehle = Path.Combine(ordner, "befehle.txt");
        string port = "27015", laden = "1", name = "Mein Laden";
        bool headless = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--headless") headless = true;
            else if (args[i] == "--port" && i + 1 < args.Length) port = args[++i];
            else if (args[i] == "--laden" && i + 1 < args.Length) laden = args[++i];
            else if (args[i] == "--name" && i + 1 < args.Length) name = args[++i];
        }
        File.WriteAllText(log, "");
        Schreiben("Server \"" + name + "\" startet auf Port " + port + " mit " + laden + " Plätzen"
                  + (headless ? " (ohne Fenster)" : " (eigenes Fenster)"));
        // Commands written before this start are old: only what is appended from now on counts.
        long stelle = File.Exists(befehle) ? new FileInfo(befehle).Length : 0;
        string rest = "";
        while (true)
        {
            Thread.Sleep(200);
            if (!File.Exists(befehle)) continue;
            using (FileStream f = new FileStream(befehle, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (f.Length < stelle) stelle = 0;
                f.Position = stelle;
                byte[] daten = new byte[f.Length - stelle];
                int n = f.Read(daten, 0, daten.Length);
                stelle += n;
                rest += Encoding.UTF8.GetString(daten, 0, n);
            }
            int ende;
            while ((ende = rest.IndexOf('\n')) >= 0)
            {
                string zeile = rest.Substring(0, ende).Trim();
                rest = rest.Substring(ende + 1);
                if (zeile.Length == 0) continue;
                Schreiben("Befehl: " + zeile);
                if (zeile == "/stop")
                {
                    Schreiben("Server gestoppt.");
                    return 0;
                }
            }
        }
    }
}
