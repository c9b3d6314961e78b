/*
 * Runs the built launcher as a separate process with command-line switches and checks its exit
 * code and printed output. The exit code is 0 on success, 1 when a check or job fails and 2 for an
 * unknown argument value. Each test uses its own --wurzel folder, so what one run writes there is
 * what the next run in the same test reads.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace TcgLauncher.Tests
{
    // The command-line jobs, run through the built exe as the README's start runs them.
    [Collection("Server")]
    public sealed class BefehlszeileTests
    {
        private readonly Umgebung u;
        private readonly string wurzel = Umgebung.NeuerOrdner();

        public BefehlszeileTests(Umgebung u)
        {
            this.u = u;
            u.Leeren();
        }

        [Fact]
        public void Selbsttest_ist_in_Ordnung()
        {
            string aus;
            Assert.Equal(0, u.Launcher(out aus, "--selbsttest"));
            // Only the last line of the output is compared. The outer Trim drops trailing
            // newlines, and the inner one removes a carriage return.
            Assert.Equal("--- alles in Ordnung ---", aus.Trim().Split('\n').Last().Trim());
        }

        [Fact]
        public void Bild_speichert_die_Seite()
        {
            string datei = Path.Combine(wurzel, "server.png"), aus;
            Assert.Equal(0, u.Launcher(out aus, "--wurzel", wurzel, "--bild", datei, "--seite", "server"));
            // The saved image must have the window's size, taken from Fenster.S for 1120 by 720.
            // The using block releases the file afterwards.
            using (Image bild = Image.FromFile(datei)) Assert.Equal(new Size(Fenster.S(1120), Fenster.S(720)), bild.Size);
        }

        [Fact]
        public void Pruefen_faellt_auf_dev_zurueck_und_meldet_einen_fehlenden_Server()
        {
            u.Veroeffentlichen("game", "dev", "0.3.0");
            u.Veroeffentlichen("news", "dev", "7", "# Neu: Kino");
            string aus;
            Assert.Equal(0, u.Launcher(out aus, "--wurzel", wurzel, "--pruefen"));
            // With only dev published, the launcher reports dev as effective and says that stable
            // has no release yet.
            Assert.Contains("Wirksam:     dev (Stable hat noch kein Release)", aus);
            Assert.Contains("Spiel:       installiert -, Server 0.3.0, Update ja", aus);
            Assert.Contains("Neuigkeiten: 7", aus);
            u.ServerStoppen();
            // Without a server the check exits with 1 and prints the error instead of the release
            // lines.
            Assert.Equal(1, u.Launcher(out aus, "--wurzel", wurzel, "--pruefen"));
            Assert.Contains("Fehler:      Server nicht erreichbar", aus);
        }

        [Fact]
        public void Aktualisieren_installiert_aktualisiert_und_behaelt_den_Vorgaenger()
        {
            string aus;
            Assert.Equal(1, u.Launcher(out aus, "--wurzel", wurzel, "--aktualisieren"));
            // Nothing is published yet, so the empty stable channel falls back to dev and the
            // error names dev.
            Assert.Contains("Kein Release für Spiel im Kanal dev.", aus);
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Assert.Equal(0, u.Launcher(out aus, "--wurzel", wurzel, "--aktualisieren"));
            Assert.Contains("Installiert: Spiel 0.1.0 (stable)", aus);
            Assert.Contains("Exe: " + Path.Combine(wurzel, "spiel"), aus);
            Assert.Equal(0, u.Launcher(out aus, "--wurzel", wurzel, "--aktualisieren"));
            Assert.Contains("Aktuell: Spiel 0.1.0", aus);
            u.Veroeffentlichen("game", "stable", "0.2.0", "Zweiter");
            Assert.Equal(0, u.Launcher(out aus, "--wurzel", wurzel, "--aktualisieren"));
            Assert.Contains("Installiert: Spiel 0.2.0", aus);
            // Two folders under spiel show that the update to 0.2.0 kept 0.1.0 beside it.
            Assert.Equal(2, Directory.GetDirectories(Path.Combine(wurzel, "spiel")).Length);
            u.Veroeffentlichen("server", "stable", "0.2.1");
            // --komponente selects the server component; the earlier runs without it installed the
            // game.
            Assert.Equal(0, u.Launcher(out aus, "--wurzel", wurzel, "--aktualisieren", "--komponente", "server"));
            Assert.Contains("Installiert: Server 0.2.1", aus);
        }

        [Fact]
        public void Kanal_bleibt_im_Stand_der_Wurzel()
        {
            string aus;
            Assert.Equal(2, u.Launcher(out aus, "--wurzel", wurzel, "--kanal", "x"));
            Assert.Contains("Unbekannter Kanal", aus);
            Assert.Equal(0, u.Launcher(out aus, "--wurzel", wurzel, "--kanal", "dev", "--pruefen"));
            Assert.Contains("Kanal:       dev", aus);
            // The chosen channel is stored in stand.json inside the root, so it outlives the
            // process.
            Assert.Contains("\"kanal\":\"dev\"", File.ReadAllText(Path.Combine(wurzel, "stand.json")));
        }

        [Fact]
        public void Dateien_nennt_eine_veraenderte_Datei()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Aktualisierer akt = Umgebung.Installiert(wurzel, Komponente.SPIEL);
            string aus;
            Assert.Equal(0, u.Launcher(out aus, "--wurzel", wurzel, "--dateien"));
            Assert.Contains("Alle Dateien heil.", aus);
            // Appending bytes changes the installed exe, so the check exits with 1 and names the
            // exe by its file name.
            File.AppendAllText(akt.ExeVon(Komponente.SPIEL), "kaputt");
            Assert.Equal(1, u.Launcher(out aus, "--wurzel", wurzel, "--dateien"));
            Assert.Contains("Kaputt oder fehlt: TCG-CArd.exe", aus);
        }

        [Fact]
        public void Umziehen_verschiebt_und_verweigert_ein_besetztes_Ziel()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Umgebung.Installiert(wurzel, Komponente.SPIEL);
            string ziel = Umgebung.NeuerOrdner(), besetzt = Umgebung.NeuerOrdner(), aus;
            // --umziehen appends the install folder's name to the target, so a spiel folder at
            // that path makes this target occupied.
            Directory.CreateDirectory(Path.Combine(besetzt, "TCG CArd", "spiel"));
            Assert.Equal(0, u.Launcher(out aus, "--wurzel", wurzel, "--umziehen", ziel));
            Assert.Equal(0, u.Launcher(out aus, "--wurzel", wurzel, "--pruefen"));
            Assert.Contains("Installiert: " + Path.Combine(ziel, "TCG CArd"), aus);
            Assert.False(Directory.Exists(Path.Combine(wurzel, "spiel")));
            // The refused move leaves the earlier installation at ziel untouched.
            Assert.Equal(1, u.Launcher(out aus, "--wurzel", wurzel, "--umziehen", besetzt));
            Assert.Contains("Fehler: Im Ziel gibt es schon einen Ordner \"spiel\".", aus);
            Assert.True(Directory.Exists(Path.Combine(ziel, "TCG CArd", "spiel")));
        }

        [Fact]
        public void Ersetzen_kopiert_die_eigene_Exe()
        {
            string ziel = Path.Combine(wurzel, "launcher", "TCG-CArd-Launcher.exe"), aus;
            // The test checks only that the running launcher's exe arrives byte for byte at
            // --ziel. The launcher folder did not exist beforehand, so the job creates it.
            Assert.Equal(0, u.Launcher(out aus, "--wurzel", wurzel, "--ersetzen", "999999", "--ziel", ziel, "--ohne-start"));
            Assert.Equal(File.ReadAllBytes(u.Exe), File.ReadAllBytes(ziel));
        }
    }
}
