/*
 * Drives the launcher window in process. Tests open a Fenster through Umgebung.Oeffnen, click its
 * controls or call its methods, then poll with Umgebung.Warten, because installing, checking,
 * moving and the server change the controls only later. The busy flag beschaeftigt serves as the
 * sign that a background job has ended. Settings are verified with a new Aktualisierer on the same
 * root, which shows they reached disk. Zustand and LogLesen are static and are tested without a
 * window.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TcgLauncher.Tests
{
    // The window's pages, made and shown as Programm.Main makes them, with the stand-in server.
    [Collection("Server")]
    public sealed class FensterTests
    {
        private readonly Umgebung u;
        private readonly string wurzel = Umgebung.NeuerOrdner();

        public FensterTests(Umgebung u)
        {
            this.u = u;
            u.Leeren();
        }

        [Fact]
        public void Zustand_folgt_aus_der_Pruefung()
        {
            // Zustand takes two flags, a release and a final flag. With the first flag false the
            // result is "neu" when a release is given and "fehlt" otherwise, whatever the second
            // flag. With both flags true it is "aktualisieren" only when the last flag is true,
            // else "aktuell" even without a release. A false second flag gives "bereit".
            Release r = new Release();
            Assert.Equal("neu", Fenster.Zustand(false, true, r, true));
            Assert.Equal("fehlt", Fenster.Zustand(false, true, null, false));
            Assert.Equal("fehlt", Fenster.Zustand(false, false, null, false));
            Assert.Equal("aktualisieren", Fenster.Zustand(true, true, r, true));
            Assert.Equal("aktuell", Fenster.Zustand(true, true, r, false));
            Assert.Equal("aktuell", Fenster.Zustand(true, true, null, false));
            Assert.Equal("bereit", Fenster.Zustand(true, false, null, false));
        }

        [Fact]
        public void Spiel_neu_installieren_wird_aktuell_und_zeigt_Neuigkeiten()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            u.Veroeffentlichen("news", "stable", "1", "# Neu: Kino\nPlakate.\n# Server: Mehrspieler\n- zu zweit");
            Aktualisierer akt = new Aktualisierer(wurzel);
            akt.Stand.OrdnerGefragt = true;
            using (Fenster f = Umgebung.Oeffnen(akt))
            {
                Assert.Equal("neu", f.zustand);
                Assert.Equal("Installieren", f.primaer.Text);
                // The news text has two "# " headings, and the tiles appear only after the window
                // has opened, hence the wait for two of them.
                Assert.True(Umgebung.Warten(() => f.kacheln.Controls.OfType<FeatureKachel>().Count() == 2));
                Umgebung.Klicken(f.kacheln.Controls[0]);
                // Clicking the first tile fills two feature cards and makes their panel visible.
                Assert.Equal(2, f.karten.Controls.OfType<FeatureKarte>().Count());
                Assert.True(f.karten.Parent.Visible);

                Umgebung.Klicken(f.primaer);
                Assert.True(Umgebung.Warten(() => f.zustand == "aktuell" && !f.beschaeftigt));
                Assert.Equal("Spielen", f.primaer.Text);
                // A new Aktualisierer reading the same root proves the installed version was
                // recorded on disk.
                Assert.Equal("0.1.0", new Aktualisierer(wurzel).Inst(Komponente.SPIEL).Version);
            }
        }

        [Fact]
        public void Abbrechen_behaelt_den_Teil_und_der_naechste_Versuch_setzt_fort()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Aktualisierer akt = Umgebung.Installiert(wurzel, Komponente.SPIEL);
            // A release large enough to be cancelled midway.
            string gross = Path.Combine(wurzel, "gross");
            Directory.CreateDirectory(gross);
            File.Copy(akt.ExeVon(Komponente.SPIEL), Path.Combine(gross, "TCG-CArd.exe"));
            // Random data does not compress, so the 150 MB zip stays large. The zip is written
            // straight into the release folder as game-0.2.0.zip, together with a copy of the
            // installed exe.
            Umgebung.Ausfuehren("bash", "-c \"cd '" + gross + "' && head -c 150M /dev/urandom > daten.bin && python3 -m zipfile -c '"
                                + Path.Combine(u.Releases, "game", "stable", "game-0.2.0.zip") + "' TCG-CArd.exe daten.bin\"");
            // With automatic updates off, the window waits in "aktualisieren" until the primary
            // button is clicked.
            akt.Stand.AutoUpdate = false;
            using (Fenster f = Umgebung.Oeffnen(akt))
            {
                Assert.Equal("aktualisieren", f.zustand);
                Umgebung.Klicken(f.primaer);
                // Cancelling only after a non-empty file shows up in the downloads folder ensures
                // that a part exists to resume.
                Assert.True(Umgebung.Warten(() => Directory.GetFiles(akt.Downloads).Any(d => new FileInfo(d).Length > 0)));
                Umgebung.Klicken(f.abbrechen);
                Assert.True(Umgebung.Warten(() => !f.beschaeftigt && f.spielStatus.Text == "Abgebrochen."));
                Assert.Equal("0.1.0", akt.Inst(Komponente.SPIEL).Version);
                Assert.True(Umgebung.Warten(() => f.primaer.Enabled));
                Umgebung.Klicken(f.primaer);
                Assert.True(Umgebung.Warten(() => f.zustand == "aktuell" && !f.beschaeftigt));
            }
            // The second attempt resumed the kept part, so the log records a 206 reply.
            Assert.Contains("Bytes (HTTP 206)", File.ReadAllText(akt.ProtokollDatei));
            Assert.Equal("0.2.0", akt.Inst(Komponente.SPIEL).Version);
        }

        [Fact]
        public void Spielen_startet_das_Spiel_mit_Parametern_und_schliesst()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Aktualisierer akt = Umgebung.Installiert(wurzel, Komponente.SPIEL);
            using (Fenster f = Umgebung.Oeffnen(akt))
            {
                f.parameter.Text = "--karte 7";
                Assert.Equal("aktuell", f.zustand);
                Umgebung.Klicken(f.primaer);
                // The installed game writes the arguments it received into spiel-start.txt beside
                // its exe, each in brackets, so "--karte 7" arrives as two arguments.
                string record = Path.Combine(Path.GetDirectoryName(akt.ExeVon(Komponente.SPIEL)), "spiel-start.txt");
                Assert.True(Umgebung.Warten(() => File.Exists(record) && File.ReadAllText(record).Contains("[--karte] [7]")));
                // After starting the game, the window has either closed or hidden itself.
                Assert.True(f.IsDisposed || !f.Visible);
            }
        }

        [Fact]
        public void Server_startet_mit_den_Einstellungen_nimmt_Befehle_und_stoppt()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Aktualisierer akt = Umgebung.Installiert(wurzel, Komponente.SPIEL);
            using (Fenster f = Umgebung.Oeffnen(akt))
            {
                f.SeiteZeigen("server");
                f.serverName.Text = "Test \"Laden\"";
                f.serverPort.Value = 27099;
                f.serverPlatz.Value = 3;
                Umgebung.Klicken(f.serverStart);
                Assert.True(Umgebung.Warten(() => f.log.Items.Count > 0));
                // The double quotes in the name are logged as single quotes, and the first log
                // line also carries the port and slot count set above.
                Assert.Contains("\"Test 'Laden'\" startet auf Port 27099 mit 3 Plätzen", (string)f.log.Items[0]);
                f.befehl.Text = "hallo";
                f.Senden();
                // Senden appends the command and a line break to befehle.txt next to the server
                // log. The server then reports the command in its log, and the window echoes it
                // with a "> " prefix.
                Assert.Equal("hallo" + System.Environment.NewLine, File.ReadAllText(Path.Combine(Path.GetDirectoryName(akt.ServerLog), "befehle.txt")));
                Assert.True(Umgebung.Warten(() => f.log.Items.Cast<string>().Any(z => z.EndsWith("Befehl: hallo"))));
                Assert.Contains("> hallo", f.log.Items.Cast<string>());
                Umgebung.Klicken(f.serverStopp);
                // Stopping counts as done when the process has exited and the start button is
                // shown again.
                Assert.True(Umgebung.Warten(() => f.serverProzess.HasExited && f.serverStart.Visible));
            }
        }

        [Fact]
        public void Log_liest_nur_Angehaengtes_und_ein_kuerzeres_von_vorn()
        {
            string datei = Path.Combine(wurzel, "server.log");
            File.WriteAllText(datei, "eins\nzwei\ndr");
            long stelle = 0;
            bool neu;
            // Only complete lines come back, and "dr" has no line break yet, so it is held back.
            Assert.Equal(new List<string> { "eins", "zwei" }, Fenster.LogLesen(datei, ref stelle, out neu));
            Assert.False(neu);
            File.AppendAllText(datei, "ei\n");
            // After "ei\n" is appended, the held-back part is read again with it and yields
            // "drei". A further call with nothing new returns an empty list.
            Assert.Equal(new List<string> { "drei" }, Fenster.LogLesen(datei, ref stelle, out neu));
            Assert.Empty(Fenster.LogLesen(datei, ref stelle, out neu));
            File.WriteAllText(datei, "neu\n");
            // "neu\n" is 4 bytes, shorter than the 15 already read, so LogLesen starts from the
            // beginning and sets neu to true.
            Assert.Equal(new List<string> { "neu" }, Fenster.LogLesen(datei, ref stelle, out neu));
            Assert.True(neu);
        }

        [Fact]
        public void Einstellungen_Kanal_und_Schalter_bleiben()
        {
            using (Fenster f = Umgebung.Oeffnen(new Aktualisierer(wurzel)))
            {
                Umgebung.Klicken(f.dev);
                Umgebung.Klicken(f.autoUpdate);
                Assert.True(f.dev.Aktiv && !f.stable.Aktiv);
            }
            Aktualisierer neu = new Aktualisierer(wurzel);
            Assert.Equal("dev", neu.Stand.Kanal);
            Assert.False(neu.Stand.AutoUpdate);
            // The clicked switch turned AutoUpdate off, while the untouched closing-after-start
            // setting keeps true.
            Assert.True(neu.Stand.NachStartSchliessen);
        }

        [Fact]
        public void Einstellungen_verschieben_und_ein_besetztes_Ziel_verweigern()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Aktualisierer akt = Umgebung.Installiert(wurzel, Komponente.SPIEL);
            // Unlike --umziehen, Umziehen takes the final install folder, so a spiel folder
            // directly inside besetzt makes that target occupied.
            string ziel = Path.Combine(Umgebung.NeuerOrdner(), "TCG CArd"), besetzt = Umgebung.NeuerOrdner();
            Directory.CreateDirectory(Path.Combine(besetzt, "spiel"));
            using (Fenster f = Umgebung.Oeffnen(akt))
            {
                f.Umziehen(ziel);
                Assert.True(Umgebung.Warten(() => !f.beschaeftigt && f.ordner.Text == ziel));
                Assert.True(File.Exists(akt.ExeVon(Komponente.SPIEL)) && akt.ExeVon(Komponente.SPIEL).StartsWith(ziel));
                f.Umziehen(besetzt);
                Assert.True(Umgebung.Warten(() => !f.beschaeftigt && f.setupStatus.Text.Contains("Im Ziel gibt es schon einen Ordner")));
                // The refused move leaves the stored install root at ziel.
                Assert.Equal(ziel, new Aktualisierer(wurzel).InstallWurzel);
            }
        }

        [Fact]
        public void Einstellungen_pruefen_nennt_die_Datei_und_reparieren_macht_sie_heil()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Aktualisierer akt = Umgebung.Installiert(wurzel, Komponente.SPIEL);
            using (Fenster f = Umgebung.Oeffnen(akt))
            {
                f.SeiteZeigen("setup");
                f.DateienPruefen();
                Assert.True(Umgebung.Warten(() => !f.beschaeftigt && f.setupStatus.Text == "Alle Dateien heil."));
                File.AppendAllText(akt.ExeVon(Komponente.SPIEL), "kaputt");
                f.DateienPruefen();
                // The window's message puts the component name before the file ("Spiel: "), which
                // the command line's message does not.
                Assert.True(Umgebung.Warten(() => !f.beschaeftigt && f.setupStatus.Text == "Kaputt oder fehlt: Spiel: TCG-CArd.exe"));
                Assert.True(f.reparieren.Visible);
                Umgebung.Klicken(f.reparieren);
                Assert.True(Umgebung.Warten(() => !f.beschaeftigt && f.setupStatus.Text == "Repariert."));
                f.DateienPruefen();
                Assert.True(Umgebung.Warten(() => !f.beschaeftigt && f.setupStatus.Text == "Alle Dateien heil."));
            }
        }

        [Fact]
        public void Deinstallieren_entfernt_alles_und_schliesst()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Aktualisierer akt = Umgebung.Installiert(wurzel, Komponente.SPIEL);
            using (Fenster f = Umgebung.Oeffnen(akt))
            {
                f.Deinstallieren();
                // The window is closed or hidden as soon as Deinstallieren returns.
                Assert.True(f.IsDisposed || !f.Visible);
            }
            Assert.False(Directory.Exists(Path.Combine(wurzel, "spiel")) || Directory.Exists(Path.Combine(wurzel, "downloads")));
            // The root folder itself may still exist when the window has gone, so the test waits
            // for it to disappear.
            Assert.True(Umgebung.Warten(() => !Directory.Exists(wurzel), 20));
        }
    }
}
