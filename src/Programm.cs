/*
 * Entry point of the launcher: it reads `--` options and then runs exactly one mode. The modes are
 * a network-free self-test, replacing its own executable, a console status or update run, moving
 * the install, a file check, saving a window image, or the single-instance window. Every mode is
 * driven by one `Aktualisierer` built on the chosen root folder, which holds the saved state
 * (`Stand`). Console modes return 0 on success and 1 or 2 on failure. The order of the option
 * checks in `Main` decides which mode wins when several options are given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TcgLauncher
{
    /// <summary>
    /// Static holder for startup, option parsing, the console update paths and the self-test;
    /// `fehlerZahl` is the only shared state and is used only by the self-test.
    /// </summary>
    internal static class Programm
    {
        /// <summary>
        /// Meldet das Programm als DPI-bewusst, damit Windows es nicht unscharf skaliert
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        /// <summary>
        /// --selbsttest		prüft sich selbst, ohne Netz
        /// --wurzel O          Ordner für Stand und Installation
        /// --aktualisieren     holt den wirksamen Build und beendet sich
        /// --pruefen           schreibt, was da wäre, und beendet sich
        /// --kanal stable/dev  Kanal ändern
        /// --umziehen O        zieht das gewählte Spiel in einen anderen Ordner
        /// --dateien           prüft, ob die Dateien heil sind
        /// --ersetzen N        wartet N, tauscht sich aus und startet neu
        /// --ziel Z            die Programmdatei beim Tauschen
        /// --ohne-start        tauscht, startet aber nicht
        /// --bild Datei        speichert ein Bild und beendet sich
        /// --komponente server welches Spiel gemeint ist
        /// --seite name        spiel oder setup
        /// --zustand name      bereit, neu, aktualisieren, aktuell oder fehlt
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Not every runtime supports TLS 1.3; if the runtime rejects it with
            // NotSupportedException, only TLS 1.2 is set. This must run before any manifest or
            // download request is made.
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            } catch (NotSupportedException) { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }

            // The dictionary returned here decides everything below; options are matched on
            // lowercase names.
            Dictionary<string, string> opt = Lesen(args);
            // Console output is redirected only when options were given, so a plain double-click
            // start leaves the console untouched.
            if (opt.Count > 0)
            {
                // UTF-8 without a byte-order mark keeps umlauts readable in redirected output;
                // AutoFlush makes lines appear immediately even if the process ends abruptly.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
            }
            // The self-test runs before the root folder is resolved, so it never touches the real
            // state.
            if (opt.ContainsKey("selbsttest"))
            {
                return Selbsttest();
            }

            // Without `--wurzel`, state and installation live in a fixed folder under the user's
            // local application data.
            string wurzel = opt.ContainsKey("wurzel")
                ? Path.GetFullPath(opt["wurzel"])
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TCG CArd");
            Aktualisierer akt = new Aktualisierer(wurzel);

            // --ersetzen N wartet bis der alte Launcher zu ist und tauscht sich aus
            if (opt.ContainsKey("ersetzen"))
            {
                // If the value is missing or not a number, TryParse leaves `warten` at 0.
                int warten;
                int.TryParse(opt["ersetzen"], out warten);
                // This check comes before `--kanal`, so a channel given together with `--ersetzen`
                // is neither validated nor saved.
                string ziel = opt.ContainsKey("ziel") ? opt["ziel"] : akt.LauncherPfad;
                return akt.Ersetzen(warten, ziel, !opt.ContainsKey("ohne-start"));
            }

            // --kanal stable/dev
            if (opt.ContainsKey("kanal"))
            {
                // Unknown channels exit with code 2, which sets them apart from operational
                // failures (1).
                if (!Aktualisierer.KANAELE.Contains(opt["kanal"]))
                {
                    Console.Error.WriteLine("Unbekannter Kanal: " + opt["kanal"] + " (stable oder dev)");
                    return 2;
                }
                // The channel is saved immediately and execution continues, so `--kanal dev
                // --pruefen` reports with the new channel, and `--kanal` alone falls through to
                // the window.
                akt.Stand.Kanal = opt["kanal"];
                akt.StandSpeichern();
            }

            // Any value other than exactly "server", including an empty one, selects the game
            // component.
            Komponente komp = opt.ContainsKey("komponente") && opt["komponente"] == "server" ? Komponente.SERVER : Komponente.SPIEL;

            // The console modes are tried in this fixed order: check, update, move, files. Only
            // the first option present runs.
            if (opt.ContainsKey("pruefen"))
            {
                return Pruefen(akt);
            }
            if (opt.ContainsKey("aktualisieren"))
            {
                return Aktualisieren(akt, komp);
            }
            if (opt.ContainsKey("umziehen"))
            {
                try
                {
                    // The second argument is passed as null here, as in `DateienPruefen` below.
                    // Any exception becomes exit code 1 with its message.
                    akt.Umziehen(Aktualisierer.ZielOrdner(opt["umziehen"]), null);
                    Console.WriteLine("Installiert in: " + akt.InstallWurzel);
                    return 0;
                }
                catch (Exception ex) { Console.WriteLine("Fehler: " + ex.Message); return 1; }
            }
            if (opt.ContainsKey("dateien"))
            {
                // An empty list means every file passed; otherwise the names are printed
                // comma-separated and the exit code is 1.
                List<string> kaputt = akt.DateienPruefen(komp, null);
                Console.WriteLine(kaputt.Count == 0 ? "Alle Dateien heil." : "Kaputt oder fehlt: " + string.Join(", ", kaputt));
                return kaputt.Count == 0 ? 0 : 1;
            }

            // Only the window paths reach this point. DPI awareness and text rendering must be set
            // before any form is created.
            SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // --bild Datei: speichert ein Bild des Fensters in die Datei
            if (opt.ContainsKey("bild"))
            {
                // Image mode builds the window with `true`, where the interactive run passes
                // `false`. It disposes the window itself and never enters the message loop. The
                // page defaults to "spiel" and the state to "bereit".
                using (Fenster f = new Fenster(akt, true))
                {
                    f.BildSpeichern(opt["bild"],
                                    opt.ContainsKey("seite") ? opt["seite"] : "spiel",
                                    opt.ContainsKey("zustand") ? opt["zustand"] : "bereit");
                }
                return 0;
            }

            // höchstens einmal
            bool neu;
            // Named mutex created already owned: `neu` is false when another process holds the
            // name. The mutex stays held for the whole message loop and is released on dispose.
            using (Mutex sperre = new Mutex(true, "TCG-CArd-Launcher", out neu))
            {
                if (!neu)
                {
                    MessageBox.Show("Der Launcher läuft schon.", "TCG CArd", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }
                Application.Run(new Fenster(akt, false));
            }
            return 0;
        }

        /// <summary>
        /// Each `--name` takes the next argument as its value unless that argument also starts with
        /// `--`. Otherwise the value is "". Arguments without `--` that are not consumed as values
        /// are skipped. A repeated option keeps its last value. Example: `--kanal dev --pruefen x`
        /// gives {kanal: "dev", pruefen: "x"}.
        /// </summary>
        private static Dictionary<string, string> Lesen(string[] args)
        {
            Dictionary<string, string> opt = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) continue;
                string wort = args[i].Substring(2).ToLowerInvariant();
                // The pre-increment consumes the value so the loop does not read it again as a
                // word.
                string wert = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[++i] : "";
                opt[wort] = wert;
            }
            return opt;
        }

        /// <summary>
        /// Schreibt den installierten Stand und was der Server je Kanal anbietet
        /// </summary>
        private static int Pruefen(Aktualisierer akt)
        {
            // The local lines are printed before the try, so they appear even when the server
            // cannot be reached.
            Console.WriteLine("Wurzel:      " + akt.Wurzel);
            Console.WriteLine("Installiert: " + akt.InstallWurzel);
            Console.WriteLine("Kanal:       " + akt.Stand.Kanal);

            try
            {
                Release spiel;
                // The effective channel can differ from the saved one; the note is added only in
                // that case.
                string kanal = akt.WirksamerKanal(out spiel);
                Console.WriteLine("Wirksam:     " + kanal + (kanal != akt.Stand.Kanal ? " (Stable hat noch kein Release)" : ""));
                foreach (Komponente k in Komponente.ALLE)
                {
                    // The game release already came back from `WirksamerKanal`, so it is reused;
                    // the other components are fetched for the effective channel.
                    Release neu = k == Komponente.SPIEL ? spiel : akt.Holen(k.Id, kanal);
                    Console.WriteLine("{0,-12} installiert {1}, Server {2}, Update {3}", k.Name + ":",
                        akt.Installiert(k) ? akt.Wirksam(k).Version : "-", neu == null ? "-" : neu.Version, akt.BrauchtUpdate(k, neu) ? "ja" : "nein");
                }
                // The launcher and news releases are read from the same effective channel; a null
                // result is shown as "-" or "keine".
                Release l = akt.Holen("launcher", kanal);
                Console.WriteLine("Launcher:    " + Aktualisierer.LAUNCHER_VERSION + ", Server: " + (l == null ? "-" : l.Version));
                Release n = akt.Holen("news", kanal);
                Console.WriteLine("Neuigkeiten: " + (n == null ? "keine" : n.Version));
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fehler:      " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Die Fortschrittsanzeige geht in die Konsole
        /// </summary>
        private static int Aktualisieren(Aktualisierer akt, Komponente k)
        {
            // Any failure while looking up or installing becomes exit code 1 with the exception
            // message.
            try
            {
                Release spiel;
                string kanal = akt.WirksamerKanal(out spiel);
                // The same rule as in `Pruefen`: the game uses the release from the channel
                // lookup, and other components are fetched separately.
                Release neu = k == Komponente.SPIEL ? spiel : akt.Holen(k.Id, kanal);
                if (neu == null)
                {
                    Console.WriteLine("Kein Release für " + k.Name + " im Kanal " + kanal + ".");
                    return 1;
                }
                // No download happens when the installed version needs no update; that counts as
                // success.
                if (!akt.BrauchtUpdate(k, neu))
                {
                    Console.WriteLine("Aktuell: " + k.Name + " " + akt.Inst(k).Version);
                    return 0;
                }

                string letzter = "";
                long letzteProzent = -1;
                akt.Installieren(k, neu, delegate(Fortschritt f)
                {
                    // Integer percent; a total of 0 gives 0% instead of dividing by zero.
                    long prozent = f.Gesamt > 0 ? f.Fertig * 100 / f.Gesamt : 0;
                    // A line is printed when the step name changes or the percent crosses into a
                    // new tens band. Example: with total 200, progress 50 is 25% (band 2) and is
                    // printed; progress 58 is 29%, still band 2, and is skipped; progress 60 is
                    // 30% and is printed.
                    if (f.Schritt == letzter && prozent / 10 == letzteProzent / 10) return; // höchstens zehnmal je Schritt
                    letzter = f.Schritt;
                    letzteProzent = prozent;
                    Console.WriteLine("{0,-10} {1,3}%  {2}/{3}", f.Schritt, prozent, f.Fertig, f.Gesamt);
                }, delegate { return false; });
                // These lines read the installed record after `Installieren` returns, so they show
                // the new version and folder.
                Console.WriteLine("Installiert: " + k.Name + " " + akt.Inst(k).Version + " (" + kanal + ") in " + akt.Inst(k).Ordner);
                Console.WriteLine("Exe: " + akt.ExeVon(k));
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fehler: " + ex.Message);
                return 1;
            }
        }

        // --- Selbsttest ------------------------------------------------------------------

        private static int fehlerZahl;

        /// <summary>
        /// Prints one aligned result line per check and counts failures in `fehlerZahl`, which
        /// decides the self-test exit code.
        /// </summary>
        private static void Pruefe(bool bedingung, string text)
        {
            Console.WriteLine("  " + (bedingung ? "ok   " : "FEHLT") + "  " + text);
            if (!bedingung) fehlerZahl++;
        }

        /// <summary>
        /// Prüft Entpacker, Manifest, Versionen, Stand und Prüfsumme -- ohne Netz
        /// </summary>
        private static int Selbsttest()
        {
            // A fresh folder named with a GUID keeps parallel or leftover runs from colliding. The
            // finally block deletes it and ignores IOException.
            string ordner = Path.Combine(Path.GetTempPath(), "tcg-launcher-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            // Any unexpected exception is recorded as one failure ("Absturz") instead of ending
            // the test run.
            try
            {
                Console.WriteLine("--- Entpacken ---");
                string gut = Path.Combine(ordner, "gut.zip");
                using (var zip = System.IO.Compression.ZipFile.Open(gut, System.IO.Compression.ZipArchiveMode.Create))
                {
                    Schreiben(zip, "TCG-CArd.exe", "MZ");
                    Schreiben(zip, "LIZENZEN/OFL.txt", "Lizenz");
                }
                string ziel = Path.Combine(ordner, "ziel");
                // The clean archive must produce both entries, including the one in a subfolder.
                Aktualisierer.SicherEntpacken(gut, ziel);
                Pruefe(File.Exists(Path.Combine(ziel, "TCG-CArd.exe")) && File.Exists(Path.Combine(ziel, "LIZENZEN", "OFL.txt")),
                       "ein sauberes Paket wird entpackt");

                // Namen, die aus dem Zielordner herausführen
                string[] boese = { "../boese.txt", "unter/../../boese.txt", "C:/boese.txt", "/boese.txt" };
                // Each name either climbs out of the target with `..` or is rooted. Each case must
                // throw InvalidDataException, write nothing beside the target, and extract nothing
                // at all, not even the harmless first entry.
                foreach (string name in boese)
                {
                    string boesesPaket = Path.Combine(ordner, "boese.zip");
                    // The archive is rebuilt for every name; File.Delete does not throw when the
                    // file is absent.
                    File.Delete(boesesPaket);
                    using (var zip = System.IO.Compression.ZipFile.Open(boesesPaket, System.IO.Compression.ZipArchiveMode.Create))
                    {
                        Schreiben(zip, "TCG-CArd.exe", "MZ");
                        Schreiben(zip, name, "raus");
                    }
                    // `ziel2` is shared across iterations, which only works because a rejected
                    // archive must leave it without the executable.
                    string ziel2 = Path.Combine(ordner, "ziel2");
                    bool abgelehnt = false;
                    try { Aktualisierer.SicherEntpacken(boesesPaket, ziel2); }
                    catch (InvalidDataException) { abgelehnt = true; }
                    Pruefe(abgelehnt && !File.Exists(Path.Combine(ordner, "boese.txt"))
                           && !File.Exists(Path.Combine(ziel2, "TCG-CArd.exe")), "abgelehnt, ganz: " + name);
                }

                Console.WriteLine("--- Manifest ---");
                string json = "{\"schemaVersion\":1,\"releaseId\":\"41303614-4a35-4f6b-ba11-03cdb5a12d46\","
                            + "\"version\":\"0.1.0\",\"notes\":\"Erster\",\"artifact\":{"
                            + "\"url\":\"https://updates.example/game-updates/files/41303614-4a35-4f6b-ba11-03cdb5a12d46/game-0.1.0.zip\","
                            + "\"fileName\":\"game-0.1.0.zip\",\"size\":251792068,"
                            + "\"sha256\":\"eef60d786a448e1b41fd29e9b37418f1b59540f4fb7421d5dc3b14ddc50171be\"}}";
                // Parse check of a valid manifest: version, size and a 64-character hash must come
                // through.
                Release r = Aktualisierer.Lesen(json);
                Pruefe(r.Version == "0.1.0" && r.Groesse == 251792068 && r.Sha256.Length == 64, "ein echtes Manifest wird gelesen");
                // Each variant changes one detail of the valid manifest. `Abgelehnt` is true only
                // when parsing throws InvalidDataException.
                Pruefe(Abgelehnt(json.Replace("https://updates.example", "https://boese.example")), "fremder Server abgelehnt");
                Pruefe(Abgelehnt(json.Replace("https://updates.example", "http://updates.example")), "ohne HTTPS abgelehnt");
                Pruefe(Abgelehnt(json.Replace("\"0.1.0\"", "\"../../x\"")), "Version als Pfad abgelehnt");
                Pruefe(Abgelehnt(json.Replace("eef60d", "zzz60d")), "kaputte Prüfsumme abgelehnt");
                Pruefe(Aktualisierer.ManifestAdresse("server", "stable").EndsWith("/v1/game/server/windows-x64/stable/latest.json"),
                       "Adresse des Server-Manifests");

                Console.WriteLine("--- Versionen ---");
                // The versions must compare numerically by part: 10 beats 9, and a missing third
                // part ranks below an existing one.
                Pruefe(Aktualisierer.VergleicheVersion("0.10.0", "0.9.2") > 0, "0.10.0 ist neuer als 0.9.2");
                Pruefe(Aktualisierer.VergleicheVersion("0.1.0", "0.1.0") == 0, "gleich ist gleich");
                Pruefe(Aktualisierer.VergleicheVersion("1.0", "1.0.1") < 0, "1.0 ist älter als 1.0.1");
                // The file version of the running executable must begin with the version constant
                // the launcher reports.
                Pruefe(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.StartsWith(Aktualisierer.LAUNCHER_VERSION), "die Exe traegt ihre Version");

                Console.WriteLine("--- Stand ---");
                string wurzel = Path.Combine(ordner, "wurzel");
                Directory.CreateDirectory(wurzel);
                // State written in the older flat layout must be read as the installed game.
                File.WriteAllText(Path.Combine(wurzel, "stand.json"),
                    "{\"kanal\":\"dev\",\"version\":\"0.1.0\",\"releaseId\":\"41303614-4a35-4f6b-ba11-03cdb5a12d46\",\"ordner\":\"0.1.0_41303614\",\"notizen\":\"Erster\"}", new UTF8Encoding(false));
                Aktualisierer a = new Aktualisierer(wurzel);
                Pruefe(a.Stand.Kanal == "dev" && a.Inst(Komponente.SPIEL).Version == "0.1.0", "ein Stand von Launcher 0.1.0 wird übernommen");
                // The quote in the name checks that saving escapes strings so the state reloads
                // unchanged.
                a.Stand.ServerName = "Test \"Laden\"";
                a.Stand.ServerPort = 27099;
                a.Inst(Komponente.SERVER).Version = "0.2.0";
                a.StandSpeichern();
                Aktualisierer b = new Aktualisierer(wurzel);
                Pruefe(b.Stand.ServerPort == 27099 && b.Stand.ServerName == "Test \"Laden\"" && b.Inst(Komponente.SERVER).Version == "0.2.0" && b.Inst(Komponente.SPIEL).Version == "0.1.0",
                       "der Stand übersteht Speichern und Laden");
                // Tampered state: an invalid channel must fall back to "stable" and a folder
                // pointing outside must be cleared to "".
                File.WriteAllText(Path.Combine(wurzel, "stand.json"),
                    "{\"kanal\":\"../boese\",\"installiert\":{\"game\":{\"ordner\":\"..\\\\..\\\\Windows\"}}}", new UTF8Encoding(false));
                Aktualisierer c = new Aktualisierer(wurzel);
                Pruefe(c.Stand.Kanal == "stable" && c.Inst(Komponente.SPIEL).Ordner == "", "ein manipulierter Stand zeigt nirgendwohin");

                Console.WriteLine("--- Prüfsumme ---");
                string datei = Path.Combine(ordner, "abc.txt");
                File.WriteAllText(datei, "abc", new UTF8Encoding(false));
                // Hashing the bytes of "abc" must give this expected digest; both optional
                // arguments are null.
                Pruefe(Aktualisierer.Sha256Datei(datei, null, null) == "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", "SHA-256 von \"abc\"");
            }
            catch (Exception ex) { Pruefe(false, "Absturz: " + ex); }
            finally { try { Directory.Delete(ordner, true); } catch (IOException) { } }

            // The exit code is 0 only if no check failed.
            Console.WriteLine(fehlerZahl == 0 ? "--- alles in Ordnung ---" : "--- " + fehlerZahl + " Fehler ---");
            return fehlerZahl == 0 ? 0 : 1;
        }

        /// <summary>
        /// Each entry stream is closed before the next one is created, because an archive in Create
        /// mode allows only one open entry.
        /// </summary>
        private static void Schreiben(System.IO.Compression.ZipArchive archiv, string name, string inhalt)
        {
            using (StreamWriter w = new StreamWriter(archiv.CreateEntry(name).Open()))
            {
                w.Write(inhalt);
            }
        }

        /// <summary>
        /// Other exception types are not caught here; they reach the self-test's outer catch and
        /// count as a crash.
        /// </summary>
        private static bool Abgelehnt(string json)
        {
            try { Aktualisierer.Lesen(json); return false; }
            catch (InvalidDataException) { return true; }
        }
    }
}
