/*
 * Defines the launcher's data: a fixed catalog of two components, game and server, plus plain
 * holders for a published release, an installed version, the launcher settings and the progress of
 * a running action. Komponente objects can only come from its own static fields. The other classes
 * are mutable field bags whose strings start empty or with a default value.
 */
using System;
using System.Collections.Generic;

namespace TcgLauncher
{
    /// <summary>
    /// Die Teile, aus denen das Spiel besteht.
    /// </summary>
    public sealed class Komponente
    {
        public readonly string  Id;        // Kennung der Komponente (game/server)
        public readonly string  Name;
        public readonly string  Ordner;    // Unterordner im Launcher-Ordner
        public readonly string  Exe;
        public readonly string  Konsole;   // Konsolen-Variante (nur der Server hat eine)

        /// <summary>
        /// Private, so SPIEL and SERVER are the only instances and can be compared by reference.
        /// </summary>
        private Komponente(string id, string name, string ordner, string exe, string konsole)
        {
            Id = id; Name = name; Ordner = ordner; Exe = exe; Konsole = konsole;
        }

        public static readonly Komponente SPIEL =
            new Komponente("game",   "Spiel",  "spiel",  "TCG-CArd.exe", "");
        public static readonly Komponente SERVER =
            new Komponente("server", "Server", "server", "TCG-CArd-Server.exe", "TCG-CArd-Server.console.exe");

        /// <summary>
        /// Lists the components in the order game, then server.
        /// </summary>
        public static readonly Komponente[] ALLE = { SPIEL, SERVER };
    }

    /// <summary>Ein freigegebenes Release.</summary>
    public sealed class Release
    {
        /// <summary>
        /// Every string field starts as an empty string and Groesse as 0, so an unfilled Release
        /// holds no null strings.
        /// </summary>
        public string Komponente = "";
        public string Kanal = "";
        public string Version = "";
        public string ReleaseId = "";
        public string Notizen = "";
        public string Url = "";
        public string Dateiname = "";
        public long   Groesse;
        public string Sha256 = "";
    }

    /// <summary>Auf dem Computer liegende Version einer Komponente.</summary>
    public sealed class Installation
    {
        public string Version = "";
        public string ReleaseId = "";
        public string Ordner = "";
        public string Notizen = "";
        public string Kanal = "";
    }

    public sealed class Stand
    {
        public bool   OrdnerGefragt     = false;
        public string Kanal             = "stable";
        public bool   AutoUpdate        = true;
        public bool   LauncherAutoUpdate = true;
        public string LauncherAutoVersuch = "";
        public bool   NachStartSchliessen = true;
        public string SpielParameter    = "";
        public string ServerName        = "Mein Laden";
        public int    ServerPort        = 27015;
        public int    ServerPlatz       = 1;
        public bool   ServerImLauncher  = true;
        /// <summary>Eigener Installationsordner.</summary>
        public string Installationsordner = "";
        /// <summary>
        /// Created empty with each Stand, so lookups never meet a null dictionary.
        /// </summary>
        public Dictionary<string, Installation> Installiert = new Dictionary<string, Installation>();
    }

    /// <summary>Stand der laufenden Aktion.</summary>
    public sealed class Fortschritt
    {
        public string Komponente = "";
        public string Schritt    = "";
        /// <summary>
        /// Fertig counts the part done out of Gesamt; for example, 512 of 2048 is a quarter.
        /// </summary>
        public long   Fertig;
        public long   Gesamt;
        public double BytesJeSekunde;
    }
}
