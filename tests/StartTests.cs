/*
 * Tests what the launcher does when its window opens. Most tests run the built launcher as a
 * separate process with XDG_DATA_HOME pointed at a fresh temporary folder, so every launcher root
 * lands under that folder. They follow its progress by polling launcher.log. The last test instead
 * drives Fenster and Aktualisierer in-process against the shared update server. The constructor
 * empties the server's releases, so each test publishes only what it needs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TcgLauncher.Tests
{
    // What the window does when it opens: settling in, the launcher's own update, the automatic game update.
    [Collection("Server")]
    public sealed class StartTests
    {
        /// <summary>
        /// The fixture is shared by the whole Server collection, so its server and releases folder
        /// outlive single tests.
        /// </summary>
        private readonly Umgebung u;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own data folder and
        /// launcher root.
        /// </summary>
        private readonly string daten = Umgebung.NeuerOrdner();

        public StartTests(Umgebung u)
        {
            this.u = u;
            // Restarts the server if an earlier test stopped it, and removes the releases earlier
            // tests published.
            u.Leeren();
        }

        private string Wurzel { get { return Path.Combine(daten, "TCG CArd"); } }

        private string Protokoll()
        {
            string datei = Path.Combine(Wurzel, "launcher.log");
            // Gives an empty string before the log exists, so polling conditions stay false
            // instead of throwing.
            return File.Exists(datei) ? File.ReadAllText(datei) : "";
        }

        // The window without options, with its default root under this test's own data folder.
        private Process Starten()
        {
            var psi = u.LauncherInfo();
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = daten;
            return Process.Start(psi);
        }

        private int Anzahl(string text)
        {
            // Counts log lines containing text, e.g. two starts that each log the message give 2.
            return Protokoll().Split('\n').Count(z => z.Contains(text));
        }

        [Fact]
        public void Erster_Start_richtet_den_Launcher_einmal_ein()
        {
            using (Process p = Starten())
            {
                Assert.True(Umgebung.Warten(() => Protokoll().Contains("Launcher eingerichtet"), 60));
                // The window does not end by itself, so the test kills it once the log line
                // appears.
                p.Kill();
            }
            // A byte-for-byte match shows that the copy under launcher/ is the built executable.
            Assert.Equal(File.ReadAllBytes(u.Exe), File.ReadAllBytes(Path.Combine(Wurzel, "launcher", "TCG-CArd-Launcher.exe")));
            // Einrichten tries the Start-menu shortcut after the copy, so a second try marks its end.
            using (Process p = Starten())
            {
                Assert.True(Umgebung.Warten(() => Anzahl("Verknüpfung nicht möglich") == 2, 60));
                p.Kill();
            }
            // The second start found the launcher already set up and did not log this again.
            Assert.Equal(1, Anzahl("Launcher eingerichtet"));
        }

        [Fact]
        public void Ein_neuer_Launcher_ersetzt_sich_und_wird_danach_nur_angeboten()
        {
            // The launcher comes from the effective channel, which needs a game to stay stable.
            u.Veroeffentlichen("game", "stable", "0.1.0");
            u.Veroeffentlichen("launcher", "stable", "0.4.2");
            using (Process p = Starten())
            {
                // The old process has to exit on its own within 60 s, because it hands over to the
                // replaced copy.
                Assert.True(p.WaitForExit(60000), "der alte Launcher schließt nicht");
                Assert.True(Umgebung.Warten(() => Protokoll().Contains("Launcher-Update: " + Path.Combine(Wurzel, "launcher", "TCG-CArd-Launcher.exe") + " ersetzt"), 60));
            }
            // stand.json records the version already tried, which LauncherSelbst checks before
            // trying again.
            Assert.Contains("\"launcherAutoVersuch\":\"0.4.2\"", File.ReadAllText(Path.Combine(Wurzel, "stand.json")));
            // The new copy started; it doesn't try 0.4.2 again.
            Assert.True(Umgebung.Warten(() => Anzahl("Verknüpfung nicht möglich") == 2, 60));
            // A condition that never holds makes this simply wait 5 s, giving the new copy time to
            // log a second attempt if it were to make one.
            Umgebung.Warten(() => false, 5);
            // The new copy is not this test's process, so it is ended by matching its path under
            // launcher/.
            Process.Start("pkill", "-f \"" + Wurzel + "/launcher/\"").WaitForExit();
            Assert.Equal(1, Anzahl("Launcher: Update auf 0.4.2"));
        }

        [Fact]
        public void Launcher_Update_nur_mit_Schalter_und_einmal_je_Version()
        {
            Release r = new Release { Version = "0.4.2" };
            // A default Stand allows the update.
            Assert.True(Fenster.LauncherSelbst(new Stand(), r));
            Assert.False(Fenster.LauncherSelbst(new Stand { LauncherAutoUpdate = false }, r));
            // The same version already tried blocks it, while a different earlier try (0.4.1) does
            // not.
            Assert.False(Fenster.LauncherSelbst(new Stand { LauncherAutoVersuch = "0.4.2" }, r));
            Assert.True(Fenster.LauncherSelbst(new Stand { LauncherAutoVersuch = "0.4.1" }, r));
        }

        [Fact]
        public void Ein_neues_Spiel_wird_nur_mit_AutoUpdate_von_selbst_installiert()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            // Installs game 0.1.0 in-process, and only then publishes 0.2.0, so the window finds
            // an update.
            Aktualisierer akt = Umgebung.Installiert(daten, Komponente.SPIEL);
            u.Veroeffentlichen("game", "stable", "0.2.0");
            akt.Stand.AutoUpdate = false;
            // With AutoUpdate off, the first check only reports that an update is available.
            using (Fenster f = Umgebung.Oeffnen(akt))
                Assert.Equal("aktualisieren", f.zustand);
            akt.Stand.AutoUpdate = true;
            using (Fenster f = Umgebung.Oeffnen(akt))
                Assert.True(Umgebung.Warten(() => f.zustand == "aktuell" && !f.beschaeftigt));
            Assert.Equal("0.2.0", akt.Inst(Komponente.SPIEL).Version);
        }
    }
}
