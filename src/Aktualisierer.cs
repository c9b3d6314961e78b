/*
 * Installs, updates, checks and starts the game and its server component for a Windows launcher,
 * and keeps the launcher itself installed and current. Each update starts from a JSON manifest
 * that Holen fetches and Lesen validates. The artifact is then downloaded with resume, checked for
 * size and SHA-256, and unpacked with path checks into a temporary folder. That folder gets a hash
 * list and is switched into a versioned folder. All settings and the per-component install records
 * live in the shared Stand object, which StandLaden fills once in the constructor and
 * StandSpeichern writes back after changes. Component and download folders hang off InstallWurzel,
 * which a player-chosen folder overrides, while state, log, news and the launcher copy always stay
 * under Wurzel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace TcgLauncher
{
    /// <summary>
    /// Methods that change install records save Stand themselves; settings a caller changes
    /// directly on Stand are only persisted when StandSpeichern is called.
    /// </summary>
    public sealed class Aktualisierer
    {
        public const string SERVER = "https://updates.example/game-updates";
        public const string PRODUKT = "game";
        public const string PLATTFORM = "windows-x64";
        public const string STANDARD_KANAL = "stable";
        public const string LAUNCHER_VERSION = "0.4.1";
        public const string LAUNCHER_EXE = "TCG-CArd-Launcher.exe";
        public const string VERKNUEPFUNG = "TCG CArd.lnk";
        /// <summary>
        /// Only these channel names survive StandLaden; any other stored value falls back to
        /// STANDARD_KANAL.
        /// </summary>
        public static readonly string[] KANAELE = { "stable", "dev" };

        /// <summary>
        /// Total download attempts in Laden, counting the first one, so at most five retries.
        /// </summary>
        private const int VERSUCHE = 6;
        /// <summary>
        /// One MiB. Caps the declared size of the news file, and is also the size at which
        /// Protokoll discards the log file and starts a new one.
        /// </summary>
        private const long NEUIGKEITEN_MAX = 1024 * 1024;
        /// <summary>
        /// File name of the hash list that PruefListeSchreiben writes into each installed folder
        /// and DateienPruefen reads; the list never includes itself.
        /// </summary>
        public const string PRUEFLISTE = ".dateien";

        /// <summary>
        /// Public and mutable; StandLaden replaces it with a fresh instance when stand.json cannot
        /// be read.
        /// </summary>
        public Stand Stand = new Stand();
        public readonly string Wurzel;

        /// <summary>
        /// The root is created before loading so that StandSpeichern and Protokoll can write into
        /// it later; without a stand.json the defaults of Stand remain.
        /// </summary>
        public Aktualisierer(string wurzel)
        {
            Wurzel = wurzel;
            Directory.CreateDirectory(Wurzel);
            StandLaden();
        }

        /// <summary>
        /// Downloads live under InstallWurzel, not Wurzel, so Umziehen moves partial downloads
        /// along with the installed components.
        /// </summary>
        public string Downloads { get { return Path.Combine(InstallWurzel, "downloads"); } }
        public string InstallWurzel
        {
            // An empty Installationsordner means the default location, which is the root itself.
            get { return string.IsNullOrEmpty(Stand.Installationsordner) ? Wurzel : Stand.Installationsordner; }
        }
        public string LauncherOrdner { get { return Path.Combine(Wurzel, "launcher"); } }
        public string LauncherPfad { get { return Path.Combine(LauncherOrdner, LAUNCHER_EXE); } }
        private string StandDatei { get { return Path.Combine(Wurzel, "stand.json"); } }
        private string NeuigkeitenDatei { get { return Path.Combine(Wurzel, "neuigkeiten.txt"); } }
        public string ProtokollDatei { get { return Path.Combine(Wurzel, "launcher.log"); } }

        /// <summary>
        /// Each component gets its own subfolder under the install root; the versioned install
        /// folders sit inside it.
        /// </summary>
        public string OrdnerVon(Komponente k) { return Path.Combine(InstallWurzel, k.Ordner); }

        /// <summary>
        /// Normalises a picked folder so the install always ends in a folder named "TCG CArd".
        /// Example: D:\Games\ becomes D:\Games, whose file name is Games, so the result is
        /// D:\Games\TCG CArd, while D:\Games\TCG CArd is returned unchanged.
        /// </summary>
        public static string ZielOrdner(string gewaehlt)
        {
            // The trailing separator is removed so GetFileName sees the last folder name instead
            // of an empty string.
            string voll = Path.GetFullPath(gewaehlt.Trim()).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(Path.GetFileName(voll), "TCG CArd", StringComparison.OrdinalIgnoreCase)
                ? voll : Path.Combine(voll, "TCG CArd");
        }

        /// <summary>
        /// Returns an empty string when the folder is usable, otherwise a message for the player.
        /// Usability is proven by actually creating the folder and writing and deleting a probe
        /// file.
        /// </summary>
        public static string OrdnerPruefen(string ordner)
        {
            try
            {
                // A relative path would depend on the current working directory, so it is refused.
                if (!Path.IsPathRooted(ordner)) return "Bitte einen vollständigen Pfad wählen.";
                Directory.CreateDirectory(ordner);
                string probe = Path.Combine(ordner, ".schreibprobe");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return "";
            }
            catch (UnauthorizedAccessException)
            {
                return "Dort darf der Launcher nicht schreiben (z. B. unter Programme) - bitte einen anderen Ordner.";
            }
            catch (Exception e) { return "Der Ordner geht nicht: " + e.Message; }
        }

        /// <summary>
        /// Free bytes on the drive holding the folder; the folder need not exist, because only its
        /// root is used. Returns -1 when the drive cannot be queried.
        /// </summary>
        public static long FreierPlatz(string ordner)
        {
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ordner))).AvailableFreeSpace; }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Moves the game, server and downloads folders from the current install root to a new one
        /// and records the new root in Stand. melden receives copied and total bytes, but only for
        /// a copy across drives; a move on the same drive renames folders and reports nothing.
        /// </summary>
        public void Umziehen(string neu, Action<long, long> melden)
        {
            string alt = InstallWurzel;
            neu = Path.GetFullPath(neu);
            // Moving onto the current root does nothing; the comparison ignores case and a
            // trailing backslash.
            if (string.Equals(Path.GetFullPath(alt).TrimEnd('\\'), neu.TrimEnd('\\'),
                              StringComparison.OrdinalIgnoreCase))
                return;
            string grund = OrdnerPruefen(neu);
            if (grund.Length > 0) throw new IOException(grund);
            var zuZiehen = new List<string>();
            // All three folders are checked before anything moves, so a same-named folder already
            // in the target aborts the move with nothing changed.
            foreach (string f in new[] { Komponente.SPIEL.Ordner, Komponente.SERVER.Ordner, "downloads" })
            {
                string von = Path.Combine(alt, f);
                if (!Directory.Exists(von)) continue;
                if (Directory.Exists(Path.Combine(neu, f)))
                    throw new IOException("Im Ziel gibt es schon einen Ordner \"" + f + "\".");
                zuZiehen.Add(f);
            }
            // The total is summed up front so progress can be shown as a fraction during the copy.
            long gesamt = 0, bisher = 0;
            foreach (string f in zuZiehen)
                foreach (string d in Directory.GetFiles(Path.Combine(alt, f), "*", SearchOption.AllDirectories))
                    gesamt += new FileInfo(d).Length;
            // On the same drive Directory.Move renames in place; across drives files are copied
            // and the source is deleted instead.
            bool selbesLaufwerk = string.Equals(Path.GetPathRoot(Path.GetFullPath(alt)),
                                                Path.GetPathRoot(neu), StringComparison.OrdinalIgnoreCase);
            Protokoll("Umzug " + alt + " -> " + neu);
            foreach (string f in zuZiehen)
            {
                string von = Path.Combine(alt, f), nach = Path.Combine(neu, f);
                if (selbesLaufwerk) { Directory.Move(von, nach); continue; }
                foreach (string d in Directory.GetFiles(von, "*", SearchOption.AllDirectories))
                {
                    // Relative path of each file: for von C:\A\spiel and d C:\A\spiel\x\y.pck the
                    // substring is \x\y.pck, trimmed to x\y.pck and joined onto nach.
                    string nachD = Path.Combine(nach, d.Substring(von.Length).TrimStart(Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(nachD));
                    File.Copy(d, nachD, true);
                    bisher += new FileInfo(d).Length;
                    if (melden != null) melden(bisher, gesamt);
                }
                // A source folder is deleted only after all of its files were copied.
                Directory.Delete(von, true);
            }
            // Der Standardordner braucht keine Angabe
            Stand.Installationsordner = string.Equals(neu.TrimEnd('\\'), Path.GetFullPath(Wurzel).TrimEnd('\\'),
                                                      StringComparison.OrdinalIgnoreCase)
                ? "" : neu;
            // The new root is saved before the cleanup below, so the state already points at the
            // moved files even if removing the old folder fails.
            StandSpeichern();
            // Den alten Ordner aufräumen, wenn er leer ist
            try
            {
                // The old root is removed only when it is not Wurzel and nothing is left in it;
                // errors here are ignored because the move itself has already succeeded.
                if (!string.Equals(alt, Wurzel, StringComparison.OrdinalIgnoreCase) && Directory.Exists(alt)
                    && Directory.GetFileSystemEntries(alt).Length == 0)
                    Directory.Delete(alt);
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Save games are kept in the Godot user-data folder under ApplicationData, outside every
        /// folder the launcher installs into or deletes.
        /// </summary>
        public static string Spielstaende
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "Godot", "app_userdata", "TCG CArd"); }
        }

        // ---------------------------------------------------------------- Updates
        public static string ManifestAdresse(string komponente, string kanal)
        {
            // Builds server/v1/product/component/platform/channel/latest.json, the same pattern
            // for game, server, launcher and news.
            return string.Format("{0}/v1/{1}/{2}/{3}/{4}/latest.json",
                                 SERVER, PRODUKT, komponente, PLATTFORM, kanal);
        }

        /// <summary>
        /// Fetches and parses the newest manifest for a component and channel. Returns null only
        /// when the server answers 404 with a body naming no_release or not_found; every other
        /// WebException becomes an Exception with a German message, and an invalid manifest throws
        /// from Lesen.
        /// </summary>
        public Release Holen(string komponente, string kanal)
        {
            var anfrage = Anfrage(ManifestAdresse(komponente, kanal));
            anfrage.Timeout = 20000;
            string json;
            try
            {
                using (var antwort = anfrage.GetResponse())
                using (var strom = new StreamReader(antwort.GetResponseStream(), Encoding.UTF8))
                    json = strom.ReadToEnd();
            }
            catch (WebException e)
            {
                var antwort = e.Response as HttpWebResponse;
                if (antwort != null && antwort.StatusCode == HttpStatusCode.NotFound)
                {
                    string daten; using (var lesen = new StreamReader(antwort.GetResponseStream(), Encoding.UTF8)) daten = lesen.ReadToEnd();
                    // Reading the 404 body separates "no release in this channel" from a 404 for a
                    // wrong address, which is still reported as an error.
                    if (daten.Contains("no_release") || daten.Contains("not_found")) return null;
                }
                // Closing the error response releases its connection for the next request.
                e.Response?.Close();
                throw new Exception("Server nicht erreichbar: " + e.Message);
            }
            // Lesen does not know which request produced the JSON, so component and channel are
            // set afterwards; Installieren logs and stores the channel from here.
            Release r = Lesen(json);
            r.Komponente = komponente;
            r.Kanal = kanal;
            return r;
        }

        // Gibt es im gewählten Kanal kein Spiel-Release, nimmt der Launcher "dev".
        public string WirksamerKanal(out Release spiel)
        {
            // Example: with Kanal stable and no stable game release, the second call asks dev and
            // the result is dev. If dev has none either, spiel is null.
            spiel = Holen(Komponente.SPIEL.Id, Stand.Kanal);
            if (spiel != null || Stand.Kanal == "dev") return Stand.Kanal;
            spiel = Holen(Komponente.SPIEL.Id, "dev");
            return "dev";
        }

        /// <summary>
        /// Parses and validates a manifest. Every field is checked before the Release is returned,
        /// so later code can rely on a 36-character release id, a lowercase 64-digit hex hash, a
        /// positive size and an HTTPS download address on the update server's host.
        /// </summary>
        public static Release Lesen(string json)
        {
            var ser = new JavaScriptSerializer();
            var daten = ser.Deserialize<Dictionary<string, object>>(json);
            if (daten == null) throw new InvalidDataException("Das Manifest ist leer.");
            // A missing or non-object artifact entry counts as a missing file.
            var artefakt = daten.ContainsKey("artifact") ? daten["artifact"] as Dictionary<string, object> : null;
            if (artefakt == null) throw new InvalidDataException("Im Manifest fehlt die Datei.");
            var r = new Release();
            r.Version = Text(daten, "version");
            r.ReleaseId = Text(daten, "releaseId");
            r.Notizen = Text(daten, "notes");
            r.Url = Text(artefakt, "url");
            r.Dateiname = Text(artefakt, "fileName");
            // Lowercased so it compares directly with the lowercase hex that Sha256Datei produces.
            r.Sha256 = Text(artefakt, "sha256").ToLowerInvariant();
            // The size may arrive as any numeric JSON type; a missing size becomes 0 and is
            // rejected below.
            r.Groesse = Convert.ToInt64(artefakt.ContainsKey("size") ? artefakt["size"] : 0, CultureInfo.InvariantCulture);
            // The 36-character check guarantees that Substring(0, 8) in Installieren and
            // LauncherAktualisieren cannot fail, and that the id fits into file names.
            if (!Regex.IsMatch(r.ReleaseId, "^[a-f0-9-]{36}$")) throw new InvalidDataException("Ungültige Release-ID im Manifest.");
            if (!Regex.IsMatch(r.Version, "^[0-9A-Za-z.+-]{1,40}$")) throw new InvalidDataException("Ungültige Versionsnummer im Manifest.");
            if (!Regex.IsMatch(r.Sha256, "^[a-f0-9]{64}$")) throw new InvalidDataException("Ungültige Prüfsumme im Manifest.");
            if (r.Groesse <= 0) throw new InvalidDataException("Ungültige Dateigröße im Manifest.");
            // Only absolute HTTPS URLs whose host equals the host of SERVER pass; because Anfrage
            // does not follow redirects, downloads come only from that host.
            if (!Uri.TryCreate(r.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(url.Host, new Uri(SERVER).Host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die Download-Adresse zeigt nicht auf den Update-Server.");
            return r;
        }

        private static string Text(IDictionary<string, object> daten, string schluessel)
        {
            object o;
            // Missing keys and null values become an empty string, never null, so callers can use
            // string methods on the result directly.
            return daten != null && daten.TryGetValue(schluessel, out o) && o != null
                ? Convert.ToString(o, CultureInfo.InvariantCulture) : "";
        }

        private static bool Wahr(IDictionary<string, object> daten, string schluessel, bool vorgabe)
        {
            object o;
            // Falls back to vorgabe unless the stored value is a real boolean; a string such as
            // "true" does not count.
            return daten == null || !daten.TryGetValue(schluessel, out o) || !(o is bool) ? vorgabe : (bool)o;
        }

        /// <summary>
        /// Missing, null or unparsable values give vorgabe; callers clamp the result to their own
        /// range.
        /// </summary>
        private static int Zahl(IDictionary<string, object> daten, string schluessel, int vorgabe)
        {
            object o;
            if (daten == null || !daten.TryGetValue(schluessel, out o) || o == null) return vorgabe;
            try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }
            catch (FormatException) { return vorgabe; }
        }

        /// <summary>
        /// Shared request setup. Redirects are not followed, so a response always comes from the
        /// address that was asked for, and a stalled read fails after 60 seconds; callers set their
        /// own connect timeout.
        /// </summary>
        private static HttpWebRequest Anfrage(string adresse)
        {
            var anfrage = (HttpWebRequest)WebRequest.Create(adresse);
            anfrage.AllowAutoRedirect = false;
            anfrage.UserAgent = "TCG-CArd-Launcher/" + LAUNCHER_VERSION;
            anfrage.ReadWriteTimeout = 60000;
            return anfrage;
        }

        /// <summary>
        /// Returns the install record for a component, creating and registering an empty one on
        /// first use; a new record reaches stand.json only with the next StandSpeichern.
        /// </summary>
        public Installation Inst(Komponente k)
        {
            Installation i;
            if (!Stand.Installiert.TryGetValue(k.Id, out i)) { i = new Installation(); Stand.Installiert[k.Id] = i; }
            return i;
        }

        /// <summary>
        /// A component counts only if its exe exists at install root, component folder, install
        /// folder; a record without a folder or with a deleted exe gives null, except that the
        /// server then falls back to the one in the game package.
        /// </summary>
        public string ExeVon(Komponente k)
        {
            var i = Inst(k);
            if (!string.IsNullOrEmpty(i.Ordner))
            {
                string exe = Path.Combine(OrdnerVon(k), i.Ordner, k.Exe);
                if (File.Exists(exe)) return exe;
            }
            // Ohne eigenes Serverpaket gilt der Server aus dem Spielpaket.
            return ReferenceEquals(k, Komponente.SERVER) ? ServerImSpielpaket() : null;
        }

        // Der mit dem Spiel mitgelieferte Server (EXE-Ordner des Spiels) - oder null, wenn dort keiner liegt.
        public string ServerImSpielpaket()
        {
            var spiel = Inst(Komponente.SPIEL);
            if (string.IsNullOrEmpty(spiel.Ordner)) return null;
            string exe = Path.Combine(OrdnerVon(Komponente.SPIEL), spiel.Ordner, Komponente.SERVER.Exe);
            return File.Exists(exe) ? exe : null;
        }

        /// <summary>
        /// True only when the server has no working package of its own but the installed game
        /// folder contains the server exe.
        /// </summary>
        public bool ServerAusSpielpaket
        {
            get {
                var eigener = Inst(Komponente.SERVER);
                bool eigenerDa = !string.IsNullOrEmpty(eigener.Ordner) &&
                    File.Exists(Path.Combine(OrdnerVon(Komponente.SERVER), eigener.Ordner, Komponente.SERVER.Exe));
                return !eigenerDa && ServerImSpielpaket() != null;
            }
        }

        public Installation Wirksam(Komponente k)
        {
            // Ohne eigenes Serverpaket zählt - auch für die Anzeige und den Updatevergleich - der Server
            // aus dem Spielpaket als Server.
            return ReferenceEquals(k, Komponente.SERVER) && ServerAusSpielpaket ? Inst(Komponente.SPIEL) : Inst(k);
        }
        /// <summary>
        /// Installed means a runnable exe was found, not merely that a record exists.
        /// </summary>
        public bool Installiert(Komponente k) { return ExeVon(k) != null; }

        public bool BrauchtUpdate(Komponente k, Release r)
        {
            // An update is needed when a release exists and either nothing runnable is installed
            // or the installed release id differs; versions are not compared, so a switch to an
            // older release id also counts.
            return r != null && (!Installiert(k) || r.ReleaseId != Inst(k).ReleaseId);
        }

        /// <summary>
        /// Compares dotted versions part by part as integers and returns -1, 0 or 1. Example:
        /// 1.10.0 against 1.9 splits into 1,10,0 and 1,9; the second part gives 10 &gt; 9, so 1.
        /// Missing and non-numeric parts count as 0, so 1.0-beta equals 1.0.
        /// </summary>
        public static int VergleicheVersion(string a, string b)
        {
            var eins = (a ?? "").Split(new[] { '.', '-', '+' });
            var zwei = (b ?? "").Split(new[] { '.', '-', '+' });
            for (int i = 0; i < Math.Max(eins.Length, zwei.Length); i++)
            {
                int x = 0, y = 0;
                if (i < eins.Length) int.TryParse(eins[i], out x);
                if (i < zwei.Length) int.TryParse(zwei[i], out y);
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Updates one component to a release. The order is: download and verify, unpack into a
        /// temporary .neu_ folder, confirm the exe and write the hash list, move it to its
        /// versioned folder, then point the install record at it and save. A failure before the
        /// versioned folder is replaced leaves the previous install and its record untouched.
        /// </summary>
        public void Installieren(Komponente k, Release r, Action<Fortschritt> melden, Func<bool> abbrechen)
        {
            Directory.CreateDirectory(OrdnerVon(k));
            Protokoll(k.Name + ": Update auf " + r.Version + " (" + r.Kanal + ", " + r.ReleaseId + ")");
            string teil = LadenUndPruefen(k.Id, r, melden, abbrechen);
            melden(new Fortschritt { Komponente = k.Id, Schritt = "entpacken" });
            // The first eight id characters keep folder names short while still separating
            // releases of the same version; version 1.2.0 with id 3f2a9c1e-... gives the folder
            // 1.2.0_3f2a9c1e.
            string kurz = r.ReleaseId.Substring(0, 8);
            string neu = Path.Combine(OrdnerVon(k), ".neu_" + kurz);
            // A temporary folder left by an interrupted run is cleared so the unpack starts empty.
            if (Directory.Exists(neu)) Directory.Delete(neu, true);
            SicherEntpacken(teil, neu);
            if (!File.Exists(Path.Combine(neu, k.Exe)))
                throw new InvalidDataException("Im Paket fehlt " + k.Exe + ".");
            // The hash list is built from the freshly unpacked files, so DateienPruefen later
            // compares against exactly what this package delivered.
            PruefListeSchreiben(neu);
            melden(new Fortschritt { Komponente = k.Id, Schritt = "umschalten" });
            string ordner = r.Version + "_" + kurz;
            string ziel = Path.Combine(OrdnerVon(k), ordner);
            // Reinstalling the same release, as Reparieren does, replaces the existing versioned
            // folder of that name.
            if (Directory.Exists(ziel)) Directory.Delete(ziel, true);
            Directory.Move(neu, ziel);
            var i = Inst(k);
            string alt = i.Ordner;
            i.Version = r.Version;
            i.ReleaseId = r.ReleaseId;
            i.Ordner = ordner;
            i.Notizen = r.Notizen;
            i.Kanal = r.Kanal;
            // State is saved before the archive is deleted and old folders are removed, so a crash
            // afterwards still finds the new folder recorded.
            StandSpeichern();
            File.Delete(teil);
            // The previous folder is passed in so it survives cleanup alongside the new one.
            Aufraeumen(k, alt);
            Protokoll(k.Name + ": installiert " + ordner);
        }

        // Angefangene Downloads bleiben liegen und werden fortgesetzt.
        private string LadenUndPruefen(string komponente, Release r, Action<Fortschritt> melden, Func<bool> abbrechen)
        {
            Directory.CreateDirectory(Downloads);
            // The partial file is named by release id, so a later run for the same release resumes
            // it and a different release never appends to it.
            string teil = Path.Combine(Downloads, r.ReleaseId + ".zip.part");
            Laden(komponente, r, teil, melden, abbrechen);
            melden(new Fortschritt { Komponente = komponente, Schritt = "pruefen", Gesamt = r.Groesse });
            var groesse = new FileInfo(teil).Length;
            // The cheap size check runs before the full hash pass.
            if (groesse != r.Groesse)
                throw new InvalidDataException("Die Datei ist " + groesse + " statt " + r.Groesse + " Bytes groß.");
            string summe = Sha256Datei(teil, fertig =>
                melden(new Fortschritt { Komponente = komponente, Schritt = "pruefen", Fertig = fertig, Gesamt = r.Groesse }), abbrechen);
            // On a hash mismatch the partial file is deleted, so the next attempt downloads from
            // scratch instead of resuming bad data.
            if (summe != r.Sha256)
            {
                File.Delete(teil);
                throw new InvalidDataException("Die Prüfsumme stimmt nicht - die Datei wird neu geladen.");
            }
            return teil;
        }

        /// <summary>
        /// Downloads with resume and retries until the partial file reaches the manifest size.
        /// </summary>
        private void Laden(string komponente, Release r, string teil, Action<Fortschritt> melden, Func<bool> abbrechen)
        {
            for (int versuch = 1; ; versuch++)
            {
                // Each attempt starts from the current file length, so bytes written by a failed
                // attempt are kept and resumed.
                long vorhanden = File.Exists(teil) ? new FileInfo(teil).Length : 0;
                // A file larger than the release cannot be a prefix of it and is discarded; a file
                // of exactly the right size is taken as complete and left for the hash check.
                if (vorhanden > r.Groesse) { File.Delete(teil); vorhanden = 0; }
                if (vorhanden == r.Groesse) return;
                try { LadenAb(komponente, r, teil, vorhanden, melden, abbrechen); return; }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    // Only network and file errors are retried, at most VERSUCHE (6) attempts in
                    // all. Cancellation is rethrown unchanged so the caller can tell it apart.
                    // An error response is closed so its connection is free for the next attempt.
                    (e as WebException)?.Response?.Close();
                    if (!(e is WebException || e is IOException) || versuch >= VERSUCHE)
                        throw new Exception("Download abgebrochen: " + e.Message);
                    Protokoll("Download unterbrochen (" + e.Message + "), Versuch " + (versuch + 1));
                    melden(new Fortschritt { Komponente = komponente, Schritt = "warten",
                                             Fertig = vorhanden, Gesamt = r.Groesse });
                    // Linear back-off: 1.5, 3, 4.5, 6 and 7.5 seconds after attempts one to five,
                    // about 22.5 seconds in all; the sixth failure throws.
                    System.Threading.Thread.Sleep(1500 * versuch);
                }
            }
        }

        /// <summary>
        /// One download attempt, appending from vorhanden when the server honours the Range
        /// request.
        /// </summary>
        private void LadenAb(string komponente, Release r, string teil, long vorhanden,
                             Action<Fortschritt> melden, Func<bool> abbrechen)
        {
            var anfrage = Anfrage(r.Url);
            anfrage.Timeout = 30000;
            if (vorhanden > 0) anfrage.AddRange(vorhanden);
            using (var antwort = (HttpWebResponse)anfrage.GetResponse())
            {
                if (vorhanden > 0)
                {
                    bool fortsetzen = antwort.StatusCode == HttpStatusCode.PartialContent;
                    Protokoll(fortsetzen ? "Fortsetzen ab " + vorhanden + " Bytes (HTTP 206)"
                                         : "Server ohne Range (HTTP " + (int)antwort.StatusCode + ") - von vorn");
                    // A server that ignores Range sends the whole file, so writing restarts at
                    // zero and FileMode.Create below truncates the old partial file.
                    if (!fortsetzen) vorhanden = 0;
                }
                using (var datei = new FileStream(teil, vorhanden > 0 ? FileMode.Append : FileMode.Create,
                                                  FileAccess.Write, FileShare.None))
                using (var strom = antwort.GetResponseStream())
                {
                    var puffer = new byte[256 * 1024];
                    var uhr = Stopwatch.StartNew();
                    long empfangen = vorhanden;
                    long letzteMeldung = 0;
                    int n;
                    while ((n = strom.Read(puffer, 0, puffer.Length)) > 0)
                    {
                        // Cancellation is checked once per buffer; the exception passes through
                        // the retry loop in Laden unchanged and leaves the partial file for a
                        // later resume.
                        if (abbrechen()) throw new OperationCanceledException();
                        datei.Write(puffer, 0, n);
                        empfangen += n;
                        // Reports are limited to one per 150 ms, plus a final one when the full
                        // size is reached; the speed counts only bytes of this attempt over the
                        // time since it started.
                        if (uhr.ElapsedMilliseconds - letzteMeldung >= 150 || empfangen == r.Groesse)
                        {
                            letzteMeldung = uhr.ElapsedMilliseconds;
                            double sekunden = Math.Max(0.001, uhr.Elapsed.TotalSeconds);
                            melden(new Fortschritt { Komponente = komponente, Schritt = "laden",
                                                     Fertig = empfangen, Gesamt = r.Groesse,
                                                     BytesJeSekunde = (empfangen - vorhanden) / sekunden });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 in 1 MiB blocks and returns 64 lowercase hex digits.
        /// melden gets the running byte count after each block; both callbacks may be null.
        /// </summary>
        public static string Sha256Datei(string pfad, Action<long> melden, Func<bool> abbrechen)
        {
            using (var sha = SHA256.Create())
            using (var datei = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                var puffer = new byte[1024 * 1024];
                long gesamt = 0;
                int n;
                while ((n = datei.Read(puffer, 0, puffer.Length)) > 0)
                {
                    if (abbrechen != null && abbrechen()) throw new OperationCanceledException();
                    sha.TransformBlock(puffer, 0, n, null, 0);
                    gesamt += n;
                    if (melden != null) melden(gesamt);
                }
                // An empty final block completes the hash after all data was fed in with
                // TransformBlock.
                sha.TransformFinalBlock(puffer, 0, 0);
                var text = new StringBuilder();
                foreach (byte b in sha.Hash) text.Append(b.ToString("x2"));
                return text.ToString();
            }
        }

        /// <summary>
        /// Unpacks an archive so no entry lands outside ziel. All entry paths are checked in a
        /// first pass and written only afterwards, so one bad entry aborts before any file is
        /// created.
        /// </summary>
        public static void SicherEntpacken(string zip, string ziel)
        {
            // The trailing separator matters: without it, C:\x\neu would also accept C:\x\neu2 in
            // the prefix check below.
            string voll = Path.GetFullPath(ziel).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var archiv = ZipFile.OpenRead(zip))
            {
                var plan = new List<KeyValuePair<ZipArchiveEntry, string>>();
                foreach (var eintrag in archiv.Entries)
                {
                    string rel = eintrag.FullName.Replace('/', Path.DirectorySeparatorChar);
                    if (rel.Length == 0) continue;
                    // Rooted names and drive or stream colons are refused before the full path is
                    // resolved.
                    if (Path.IsPathRooted(rel) || rel.Contains(":"))
                        throw new InvalidDataException("Unsicherer Pfad im Paket: " + eintrag.FullName);
                    string pfad = Path.GetFullPath(Path.Combine(voll, rel));
                    // After GetFullPath has resolved .. segments, the target must still start with
                    // the extraction folder.
                    if (!pfad.StartsWith(voll, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unsicherer Pfad im Paket: " + eintrag.FullName);
                    plan.Add(new KeyValuePair<ZipArchiveEntry, string>(eintrag, pfad));
                }
                Directory.CreateDirectory(voll);
                foreach (var p in plan)
                {
                    // Entries whose names end in a slash are directories; for files the parent
                    // folder is created first, because an archive need not list its directories.
                    bool ordner = p.Key.FullName.EndsWith("/") || p.Key.FullName.EndsWith("\\");
                    if (ordner) Directory.CreateDirectory(p.Value);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(p.Value)); p.Key.ExtractToFile(p.Value, true); }
                }
            }
        }

        /// <summary>
        /// Writes a JSON map from each file's path relative to the folder, with forward slashes, to
        /// its SHA-256 hash, leaving out the list itself.
        /// </summary>
        private static void PruefListeSchreiben(string ordner)
        {
            var liste = new Dictionary<string, object>();
            string wurzel = Path.GetFullPath(ordner).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string datei in Directory.GetFiles(ordner, "*", SearchOption.AllDirectories))
            {
                string rel = datei.Substring(wurzel.Length);
                if (rel == PRUEFLISTE) continue;
                liste[rel.Replace('\\', '/')] = Sha256Datei(datei, null, null);
            }
            File.WriteAllText(Path.Combine(ordner, PRUEFLISTE),
                              new JavaScriptSerializer().Serialize(liste), new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns the hash-list entries that are missing on disk or whose hash differs; melden
        /// gets the checked count and the total. Without an install folder or hash list, the result
        /// is just the list's own name as a single entry.
        /// </summary>
        public List<string> DateienPruefen(Komponente k, Action<int, int> melden)
        {
            // For a server taken from the game package, the game's folder and hash list are
            // checked.
            if (ReferenceEquals(k, Komponente.SERVER) && ServerAusSpielpaket) k = Komponente.SPIEL;
            var fehlend = new List<string>();
            var install = Inst(k);
            string basis = Path.Combine(OrdnerVon(k), install.Ordner);
            string pruefListe = Path.Combine(basis, PRUEFLISTE);
            if (string.IsNullOrEmpty(install.Ordner) || !File.Exists(pruefListe)) { fehlend.Add(PRUEFLISTE); return fehlend; }

            var dateien = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(pruefListe, Encoding.UTF8));
            int geprueft = 0;
            foreach (var eintrag in dateien)
            {
                geprueft++;
                if (melden != null) melden(geprueft, dateien.Count);
                string datei = Path.Combine(basis, eintrag.Key.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(datei) || Sha256Datei(datei, null, null) != Convert.ToString(eintrag.Value))
                    fehlend.Add(eintrag.Key);
            }
            return fehlend;
        }

        /// <summary>
        /// Reinstalls a release over the current one. The stored release id is cleared first, so if
        /// the reinstall fails, BrauchtUpdate still reports that this component needs an update.
        /// </summary>
        public void Reparieren(Komponente k, Release r, Action<Fortschritt> melden, Func<bool> abbrechen)
        {
            Inst(k).ReleaseId = "";
            Installieren(k, r, melden, abbrechen);
        }

        /// <summary>
        /// Deletes every subfolder of the component except the current and the previous install,
        /// which also removes stale .neu_ folders. A folder that cannot be deleted is only logged
        /// and is tried again after the next install.
        /// </summary>
        private void Aufraeumen(Komponente k, string vorher)
        {
            foreach (string ordner in Directory.GetDirectories(OrdnerVon(k)))
            {
                string name = Path.GetFileName(ordner);
                if (name == Inst(k).Ordner || name == vorher) continue;
                try { Directory.Delete(ordner, true); }
                catch (Exception e) { Protokoll("Aufräumen von " + name + " später: " + e.Message); }
            }
        }

        /// <summary>
        /// Starts the game exe directly, with its own folder as working directory and the player's
        /// extra parameters.
        /// </summary>
        public Process SpielStarten()
        {
            string exe = ExeVon(Komponente.SPIEL);
            if (exe == null) throw new FileNotFoundException("Das Spiel ist nicht installiert.");
            Protokoll("Start Spiel: " + exe + " " + Stand.SpielParameter);
            return Process.Start(new ProcessStartInfo(exe, Stand.SpielParameter ?? "")
                                     { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
        }

        /// <summary>
        /// Builds the server command line from Stand. The arguments begin with a -- separator; in
        /// launcher mode --headless is put in front of it and the window is hidden.
        /// </summary>
        public Process ServerStarten()
        {
            string exe = ExeVon(Komponente.SERVER);
            if (exe == null) throw new FileNotFoundException("Der Server ist nicht installiert.");
            // Double quotes in the name become apostrophes so the name cannot end its quoted
            // argument early; a blank name falls back to a default.
            string name = (Stand.ServerName ?? "").Replace("\"", "'").Trim();
            if (name.Length == 0) name = "Mein Laden";
            string argumente = string.Format(CultureInfo.InvariantCulture, "-- --port {0} --laden {1} --name \"{2}\"",
                                       Stand.ServerPort, Stand.ServerPlatz, name);
            ProcessStartInfo psi;
            if (Stand.ServerImLauncher)
            {
                psi = new ProcessStartInfo(exe, "--headless " + argumente);
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WindowStyle = ProcessWindowStyle.Hidden;
            }
            else { psi = new ProcessStartInfo(exe, argumente); psi.UseShellExecute = false; }
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            Protokoll("Start Server: " + psi.FileName + " " + psi.Arguments);
            return Process.Start(psi);
        }

        /// <summary>
        /// A component counts as running if a process with the exe or console exe name has its main
        /// module under the install root. Processes whose module cannot be read are skipped.
        /// </summary>
        public bool Laeuft(Komponente k)
        {
            string wurzel = Path.GetFullPath(InstallWurzel).TrimEnd(Path.DirectorySeparatorChar)
                            + Path.DirectorySeparatorChar;
            var namen = new List<string> { Path.GetFileNameWithoutExtension(k.Exe) };
            if (!string.IsNullOrEmpty(k.Konsole)) namen.Add(Path.GetFileNameWithoutExtension(k.Konsole));
            foreach (string name in namen)
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    using (p)
                        try
                        {
                            // The path check stops processes of the same name in other folders
                            // from counting.
                            if (p.MainModule.FileName.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                        catch (Exception) { }
                }
            return false;
        }

        /// <summary>
        /// Stopping goes through the same command file as other server commands; the process is not
        /// killed.
        /// </summary>
        public void ServerStoppen() { ServerBefehl("/stop"); }

        // Eine Zeile in die befehle.txt des Servers.
        public void ServerBefehl(string zeile)
        {
            string exe = ExeVon(Komponente.SERVER);
            if (exe == null || string.IsNullOrEmpty(zeile)) return;
            // Commands go to befehle.txt next to the server exe, appended without a BOM; line
            // breaks inside the command are flattened so each call writes exactly one line.
            string datei = Path.Combine(Path.GetDirectoryName(exe), "befehle.txt");
            File.AppendAllText(datei, zeile.Replace("\r", "").Replace("\n", " ").Trim() + Environment.NewLine,
                               new UTF8Encoding(false));
            Protokoll("Server-Befehl: " + zeile);
        }

        /// <summary>
        /// Path of the server log next to the exe, or null when no server exe is found; the file
        /// itself may not exist yet.
        /// </summary>
        public string ServerLog
        {
            get {
                string exe = ExeVon(Komponente.SERVER);
                return exe == null ? null : Path.Combine(Path.GetDirectoryName(exe), "server.log");
            }
        }

        /// <summary>
        /// Fetches the news text through the same manifest mechanism as packages. Returns null when
        /// there is no news release; the declared size is capped before downloading, and the
        /// received bytes must match size and hash exactly.
        /// </summary>
        public string NeuigkeitenHolen(string kanal)
        {
            var release = Holen("news", kanal);
            if (release == null) return null;
            if (release.Groesse > NEUIGKEITEN_MAX)
                throw new InvalidDataException("Die Neuigkeiten sind zu groß.");
            var anfrage = Anfrage(release.Url);
            anfrage.Timeout = 20000;
            byte[] bytes;
            using (var antwort = anfrage.GetResponse())
            using (var strom = antwort.GetResponseStream())
            using (var speicher = new MemoryStream())
            {
                strom.CopyTo(speicher);
                bytes = speicher.ToArray();
            }
            using (var sha = SHA256.Create())
            {
                string hash = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
                if (bytes.LongLength != release.Groesse || hash != release.Sha256)
                    throw new InvalidDataException("Die Neuigkeiten kamen nicht vollständig an.");
            }
            // The bytes are decoded as UTF-8 and a leading byte-order mark is stripped.
            var text = new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
            // The text is cached for NeuigkeitenGemerkt; a failed cache write does not fail the
            // fetch.
            try { File.WriteAllText(NeuigkeitenDatei, text, new UTF8Encoding(false)); }
            catch (IOException) { }
            return text;
        }

        /// <summary>
        /// Returns the last cached news text, or null when there is none or it cannot be read.
        /// </summary>
        public string NeuigkeitenGemerkt()
        {
            try { return File.Exists(NeuigkeitenDatei)
                       ? File.ReadAllText(NeuigkeitenDatei, Encoding.UTF8) : null; }
            catch (IOException) { return null; }
        }

        // ---------------------------------------------------------- Einrichtung
        // Der Launcher legt sich einmal an einen festen Ort.
        public bool Einrichten(string eigenePfad)
        {
            // Copies the running launcher to its fixed place only when it runs from elsewhere and
            // the copy there is missing or has an older file version than LAUNCHER_VERSION;
            // returns true only if it copied. The Start-menu shortcut is created separately
            // whenever it is missing.
            bool neu = false;
            if (!string.Equals(Path.GetFullPath(eigenePfad), Path.GetFullPath(LauncherPfad),
                               StringComparison.OrdinalIgnoreCase))
            {
                string vorhandene = File.Exists(LauncherPfad)
                    ? FileVersionInfo.GetVersionInfo(LauncherPfad).FileVersion : null;
                // Example: a stored copy with file version 0.4.0 compared with 0.4.1 gives 1, so
                // it is overwritten; an equal or newer copy is kept.
                if (vorhandene == null || VergleicheVersion(LAUNCHER_VERSION, vorhandene) > 0)
                {
                    Directory.CreateDirectory(LauncherOrdner);
                    File.Copy(eigenePfad, LauncherPfad, true);
                    Protokoll("Launcher eingerichtet: " + LauncherPfad);
                    neu = true;
                }
            }
            string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), VERKNUEPFUNG);
            if (!File.Exists(lnk)) Verknuepfung(lnk);
            return neu;
        }

        public string DesktopVerknuepfung
        { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), VERKNUEPFUNG); } }

        /// <summary>
        /// True creates or overwrites the desktop shortcut; false deletes it if present.
        /// </summary>
        public void DesktopVerknuepfungSetzen(bool an)
        {
            if (an) Verknuepfung(DesktopVerknuepfung);
            else if (File.Exists(DesktopVerknuepfung)) File.Delete(DesktopVerknuepfung);
        }

        /// <summary>
        /// Creates a .lnk through the WScript.Shell COM object by late binding. The target is the
        /// installed launcher copy if present, otherwise the running exe. Errors are only logged,
        /// and both COM objects are released in finally.
        /// </summary>
        private void Verknuepfung(string lnk)
        {
            string ziel = File.Exists(LauncherPfad) ? LauncherPfad : Process.GetCurrentProcess().MainModule.FileName;
            object shell = null, link = null;
            try
            {
                var shellTyp = Type.GetTypeFromProgID("WScript.Shell");
                shell = Activator.CreateInstance(shellTyp);
                link = shellTyp.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                var linkTyp = link.GetType();
                linkTyp.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { ziel });
                linkTyp.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(ziel) });
                linkTyp.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { ziel + ",0" });
                linkTyp.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "TCG CArd - Launcher" });
                linkTyp.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                Protokoll("Verknüpfung: " + lnk);
            }
            catch (Exception e) { Protokoll("Verknüpfung nicht möglich (" + lnk + "): " + e.Message); }
            finally
            {
                if (link != null) Marshal.FinalReleaseComObject(link);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        // ---------------------------------------------------------- Launcher-Update
        // Der Launcher kann nicht sich selbst ersetzen: er laeuft. Der neue wird ausgelegt und
        // gestartet, dann ersetzt er den alten.
        public void LauncherAktualisieren(Release r, Action<Fortschritt> melden, Func<bool> abbrechen)
        {
            // Downloads and unpacks the new launcher beside the old one. It then starts the new
            // exe with this process id, the target path and the root, so that it can wait for this
            // process and copy itself over LauncherPfad via Ersetzen.
            Protokoll("Launcher: Update auf " + r.Version);
            string teil = LadenUndPruefen("launcher", r, melden, abbrechen);
            // Unpacks into launcher\.neu_ plus the first eight id characters, clearing that folder
            // first if an earlier attempt left it behind.
            string neu = Path.Combine(LauncherOrdner, ".neu_" + r.ReleaseId.Substring(0, 8));
            if (Directory.Exists(neu)) Directory.Delete(neu, true);
            SicherEntpacken(teil, neu);
            string neueExe = Path.Combine(neu, LAUNCHER_EXE);
            if (!File.Exists(neueExe)) throw new InvalidDataException("Im Paket fehlt " + LAUNCHER_EXE + ".");
            File.Delete(teil);
            ProcessStartInfo psi = new ProcessStartInfo(neueExe,
                string.Format("--ersetzen {0} --ziel \"{1}\" --wurzel \"{2}\"",
                              Process.GetCurrentProcess().Id, LauncherPfad, Wurzel));
            psi.UseShellExecute = false; psi.WorkingDirectory = neu;
            Process.Start(psi);
        }

        // Wird vom neuen Launcher-Exemplar aufgerufen, nachdem der alte Prozess beendet ist.
        // Rueckgabe: 0 = OK, 1 = Ersetzen fehlgeschlagen.
        public int Ersetzen(int altePid, string ziel, bool starten)
        {
            try
            {
                // Waits up to 30 seconds for the old launcher; ArgumentException means that
                // process has already ended.
                using (var alt = Process.GetProcessById(altePid)) alt.WaitForExit(30000);
            }
            catch (ArgumentException) { }
            string eigene = Assembly.GetEntryAssembly().Location;
            // The target exe may stay locked briefly after the old process exits, so the copy is
            // retried every 500 ms, 21 attempts in all, about ten seconds, before returning 1.
            for (int versuch = 0;; versuch++)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ziel));
                    File.Copy(eigene, ziel, true);
                    break;
                }
                catch (IOException e)
                {
                    if (versuch >= 20) { Protokoll("Launcher-Update: Ersetzen fehlgeschlagen: " + e.Message); return 1; }
                    System.Threading.Thread.Sleep(500);
                }
            }
            Protokoll("Launcher-Update: " + ziel + " ersetzt");
            // With starten set, the replaced launcher is started from its final place.
            if (!starten) return 0;
            Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(ziel) });
            return 0;
        }

        // ---------------------------------------------------------- Deinstallation
        public void Deinstallieren()
        {
            // Removes shortcuts, every component folder and the downloads, then the chosen install
            // folder only if it is empty. The root, which holds the running launcher and its log,
            // is deleted by a detached cmd after a short ping delay so this process can exit
            // first.
            Protokoll("Deinstallieren");
            foreach (string lnk in new[] { DesktopVerknuepfung,
                                           Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), VERKNUEPFUNG) })
                try { if (File.Exists(lnk)) File.Delete(lnk); } catch (IOException) { }
            foreach (var k in Komponente.ALLE)
                if (Directory.Exists(OrdnerVon(k))) Directory.Delete(OrdnerVon(k), true);
            if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
            // Der Ordner, den sich der Spieler selbst gewaehlt hat, wird nur entfernt, wenn er leer ist.
            if (!string.IsNullOrEmpty(Stand.Installationsordner) && Directory.Exists(Stand.Installationsordner)
                && Directory.GetFileSystemEntries(Stand.Installationsordner).Length == 0)
                Directory.Delete(Stand.Installationsordner);
            // Der Wurzelordner wird geloescht, sobald der Launcher beendet ist.
            // Die Spielstaende stehen in %APPDATA% und bleiben bewusst stehen.
            string befehl = string.Format("/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"{0}\"", Wurzel);
            Process.Start(new ProcessStartInfo("cmd.exe", befehl)
                              { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }

        // ---------------------------------------------------------- Stand
        private void StandLaden()
        {
            // Reads stand.json into Stand and checks every value; anything unreadable is logged
            // and resets to defaults instead of stopping the launcher start.
            try
            {
                if (!File.Exists(StandDatei)) return;
                var daten = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(StandDatei, Encoding.UTF8));
                if (daten == null) return;
                Stand.Kanal = Text(daten, "kanal");
                // An unknown or missing channel falls back to STANDARD_KANAL.
                if (!KANAELE.Contains(Stand.Kanal)) Stand.Kanal = STANDARD_KANAL;
                Stand.AutoUpdate = Wahr(daten, "autoUpdate", true);
                Stand.LauncherAutoUpdate = Wahr(daten, "launcherAutoUpdate", true);
                Stand.LauncherAutoVersuch = Text(daten, "launcherAutoVersuch");
                Stand.NachStartSchliessen = Wahr(daten, "nachStartSchliessen", true);
                Stand.SpielParameter = Text(daten, "spielParameter");
                // serverName is taken only when the key exists, so a missing key keeps the default
                // from Stand while an empty stored name stays empty.
                Stand.ServerName = daten.ContainsKey("serverName") ? Text(daten, "serverName") : Stand.ServerName;
                // The port is clamped to 1..65535 and Platz to 1..99; a stored port of 70000
                // becomes 65535.
                Stand.ServerPort = Math.Max(1, Math.Min(65535, Zahl(daten, "serverPort", Stand.ServerPort)));
                Stand.ServerPlatz = Math.Max(1, Math.Min(99, Zahl(daten, "serverPlatz", Stand.ServerPlatz)));
                Stand.ServerImLauncher = Wahr(daten, "serverImLauncher", true);
                Stand.OrdnerGefragt = Wahr(daten, "ordnerGefragt", false);
                string ordner = Text(daten, "installationsordner");
                // Only a rooted path is accepted as the chosen folder; anything else means the
                // default root.
                Stand.Installationsordner = ordner.Length > 0 && Path.IsPathRooted(ordner) ? ordner : "";
                // The installiert map holds one record per component id; a file without it but
                // with a top-level releaseId uses the older layout and is read as the game's
                // record.
                if (daten.ContainsKey("installiert") && daten["installiert"] is Dictionary<string, object>)
                {
                    foreach (var paar in (Dictionary<string, object>)daten["installiert"])
                    {
                        Stand.Installiert[paar.Key] = InstallationLesen(paar.Value as Dictionary<string, object>);
                    }
                }
                else if (daten.ContainsKey("releaseId"))
                {
                    // Standauffrischung aus der alten Fassung: nur das Spiel.
                    Stand.Installiert[Komponente.SPIEL.Id] = InstallationLesen(daten);
                }
            }
            catch (Exception e) { Protokoll("stand.json unlesbar, neu: " + e.Message); Stand = new Stand(); }
        }

        /// <summary>
        /// Reads one install record. Ordner must be a plain folder name, because ExeVon and
        /// Aufraeumen combine it with the component folder; any separator, colon or .. empties it,
        /// and the component then counts as not installed.
        /// </summary>
        private static Installation InstallationLesen(Dictionary<string, object> daten)
        {
            var inst = new Installation();
            inst.Version = Text(daten, "version");
            inst.ReleaseId = Text(daten, "releaseId");
            inst.Ordner = Text(daten, "ordner");
            inst.Notizen = Text(daten, "notizen");
            inst.Kanal = Text(daten, "kanal");
            if (inst.Ordner.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || inst.Ordner.Contains(".."))
                inst.Ordner = "";
            return inst;
        }

        /// <summary>
        /// Serialises all settings and install records to stand.json.neu first and swaps that in,
        /// so an interrupted write leaves the previous file intact.
        /// </summary>
        public void StandSpeichern()
        {
            var installiert = new Dictionary<string, object>();
            foreach (var paar in Stand.Installiert)
                installiert[paar.Key] = new Dictionary<string, object>
                {
                    { "version", paar.Value.Version }, { "releaseId", paar.Value.ReleaseId },
                    { "ordner", paar.Value.Ordner }, { "notizen", paar.Value.Notizen },
                    { "kanal", paar.Value.Kanal }
                };
            var daten = new Dictionary<string, object>
            {
                { "kanal", Stand.Kanal }, { "autoUpdate", Stand.AutoUpdate },
                { "launcherAutoUpdate", Stand.LauncherAutoUpdate },
                { "launcherAutoVersuch", Stand.LauncherAutoVersuch },
                { "nachStartSchliessen", Stand.NachStartSchliessen }, { "spielParameter", Stand.SpielParameter },
                { "serverName", Stand.ServerName }, { "serverPort", Stand.ServerPort },
                { "serverPlatz", Stand.ServerPlatz }, { "serverImLauncher", Stand.ServerImLauncher },
                { "installationsordner", Stand.Installationsordner }, { "ordnerGefragt", Stand.OrdnerGefragt },
                { "installiert", installiert }
            };
            string neu = StandDatei + ".neu";
            File.WriteAllText(neu, new JavaScriptSerializer().Serialize(daten), new UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first save moves the file into
            // place instead.
            if (File.Exists(StandDatei)) File.Replace(neu, StandDatei, null);
            else File.Move(neu, StandDatei);
        }

        /// <summary>
        /// Appends a timestamped line to launcher.log; once the log exceeds NEUIGKEITEN_MAX it is
        /// deleted and starts over. IO errors are swallowed so logging never breaks an operation.
        /// </summary>
        public void Protokoll(string text)
        {
            try
            {
                if (File.Exists(ProtokollDatei) && new FileInfo(ProtokollDatei).Length > NEUIGKEITEN_MAX)
                    File.Delete(ProtokollDatei);
                File.AppendAllText(ProtokollDatei,
                                   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine,
                                   new UTF8Encoding(false));
            }
            catch (IOException) { }
        }
    }
}
