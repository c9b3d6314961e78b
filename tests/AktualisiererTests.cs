/*
 * Checks how Aktualisierer downloads and installs a release: resuming a part file with a range
 * request, starting over when the server answers 200, and refusing an artifact whose size or
 * checksum differs from the manifest. It also checks which channel it picks. Each test publishes
 * releases through the shared Umgebung, fetches the manifest with Holen, then installs or queries
 * it. Results are read back from the log file, DateienPruefen and Installiert.
 */
using System;
using System.IO;
using Xunit;

namespace TcgLauncher.Tests
{
    // The download and manifest rules the jobs rest on, against the stand-in update server.
    [Collection("Server")]
    public sealed class AktualisiererTests
    {
        private readonly Umgebung u;
        /// <summary>
        /// This is a field initializer, and xUnit builds a new instance for every test, so each
        /// test gets its own empty folder and a fresh Aktualisierer.
        /// </summary>
        private readonly Aktualisierer akt = new Aktualisierer(Umgebung.NeuerOrdner());

        public AktualisiererTests(Umgebung u)
        {
            this.u = u;
            // This runs before every test because the same Umgebung serves the whole "Server"
            // collection, and xUnit runs that collection's tests one after another.
            u.Leeren();
        }

        private string Teil(Release r, int laenge)
        {
            // A part file as an interrupted download leaves it: the artifact's first bytes.
            string paket = Path.Combine(u.Releases, "game", "stable", r.Dateiname);
            byte[] daten = File.ReadAllBytes(paket);
            string teil = Path.Combine(akt.Downloads, r.ReleaseId + ".zip.part");
            Directory.CreateDirectory(akt.Downloads);
            byte[] anfang = new byte[laenge];
            // When laenge exceeds the artifact, only daten.Length bytes are copied and the rest
            // stays zero. For example, Groesse + 10 gives the whole artifact followed by ten zero
            // bytes.
            Array.Copy(daten, anfang, Math.Min(laenge, daten.Length));
            File.WriteAllBytes(teil, anfang);
            return teil;
        }

        private void Installieren(Release r)
        {
            akt.Installieren(Komponente.SPIEL, r, f => { }, () => false);
        }

        [Fact]
        public void Fortsetzen_haengt_an_206_an_und_faengt_sonst_von_vorn_an()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Release r = akt.Holen("game", "stable");
            Teil(r, (int)r.Groesse / 2);
            Installieren(r);
            Assert.Contains("Fortsetzen ab " + r.Groesse / 2 + " Bytes (HTTP 206)", File.ReadAllText(akt.ProtokollDatei));
            Assert.Equal(0, akt.DateienPruefen(Komponente.SPIEL, null).Count);

            // A part file longer than the artifact can't belong to it: resuming it would fail.
            Teil(r, (int)r.Groesse + 10);
            Installieren(r);

            // After this restart the expected log line reports a 200 reply, so the 100-byte part
            // is dropped and the download begins again from byte zero.
            u.ServerStarten(true);
            Teil(r, 100);
            Installieren(r);
            Assert.Contains("Server ohne Range (HTTP 200) - von vorn", File.ReadAllText(akt.ProtokollDatei));
            Assert.Equal(0, akt.DateienPruefen(Komponente.SPIEL, null).Count);
            u.ServerStarten(false);
        }

        [Fact]
        public void Falsche_Groesse_oder_Pruefsumme_wird_nicht_installiert()
        {
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Release r = akt.Holen("game", "stable");
            string teil = Teil(r, 0);
            // The part is exactly Groesse zero bytes, so the size check passes and the failure has
            // to come from the checksum; the rejected part is then deleted.
            File.WriteAllBytes(teil, new byte[r.Groesse]);
            var summe = Assert.Throws<InvalidDataException>(() => Installieren(r));
            Assert.Contains("Prüfsumme", summe.Message);
            Assert.False(File.Exists(teil));

            // The manifest now claims ten bytes more than the server sends. With a 1000-byte
            // artifact the message reads "Die Datei ist 1000 statt 1010 Bytes groß."
            r.Groesse += 10;
            var groesse = Assert.Throws<InvalidDataException>(() => Installieren(r));
            Assert.Equal("Die Datei ist " + (r.Groesse - 10) + " statt " + r.Groesse + " Bytes groß.", groesse.Message);
            Assert.False(akt.Installiert(Komponente.SPIEL));
        }

        [Fact]
        public void Kein_Release_ist_null_andere_Fehler_werfen_und_stable_faellt_auf_dev_zurueck()
        {
            Release spiel;
            Assert.Null(akt.Holen("game", "stable"));
            Assert.Equal("dev", akt.WirksamerKanal(out spiel));
            Assert.Null(spiel);
            // Assert.Throws matches the exact type. An unknown channel therefore raises a plain
            // Exception, while a channel with no release only returns null.
            Assert.Throws<Exception>(() => akt.Holen("game", "beta"));

            u.Veroeffentlichen("game", "dev", "0.2.0");
            Assert.Equal("dev", akt.WirksamerKanal(out spiel));
            Assert.Equal("0.2.0", spiel.Version);
            u.Veroeffentlichen("game", "stable", "0.1.0");
            Assert.Equal("stable", akt.WirksamerKanal(out spiel));
            Assert.Equal("0.1.0", spiel.Version);

            u.ServerStoppen();
            var fehler = Assert.Throws<Exception>(() => akt.Holen("game", "stable"));
            Assert.StartsWith("Server nicht erreichbar", fehler.Message);
        }
    }
}
