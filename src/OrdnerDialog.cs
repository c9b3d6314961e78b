/*
 * Modal dialog that asks where the game should be installed, shows free drive space next to the
 * required size, and closes with OK only after the chosen path passes its checks. The constructor
 * builds the layout, hooks the path box so every edit refreshes the space line, and runs that
 * refresh once. The change button opens a folder browser and writes back the path returned by
 * Aktualisierer.ZielOrdner. Confirming normalizes the path, runs Aktualisierer.OrdnerPruefen and a
 * space check, then fills Ordner for the caller.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TcgLauncher
{
    // ---- Wo soll das Spiel stehen? ---------------------------------
    internal sealed class OrdnerDialog : Form
    {
        private readonly TextBox pfad;
        private readonly Label platz, fehler;
        /// <summary>
        /// Required bytes; zero or less turns off every space comparison and hides the
        /// required-size text.
        /// </summary>
        private readonly long gebraucht;
        /// <summary>
        /// Stays empty unless Bestaetigen succeeds, so callers should read it only after an OK
        /// result.
        /// </summary>
        public string Ordner = "";
        public OrdnerDialog(string vorschlag, long braucht, string titel, string knopfText)
        {
            gebraucht = braucht;
            Text = "TCG CArd"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.None;
            BackColor = Fenster.GRUND; ForeColor = Fenster.TEXT; ClientSize = new Size(Fenster.S(560), Fenster.S(268));
            Controls.Add(new Label { Text = titel, Font = new Font("Segoe UI Semibold", 15F), ForeColor = Color.White,
                Location = new Point(Fenster.S(24), Fenster.S(20)), Size = new Size(Fenster.S(512), Fenster.S(32)) });
            Controls.Add(new Label { Text = "Spiel und Updates kommen in diesen Ordner. Deine Spielstände liegen getrennt davon und bleiben, wo sie sind. Ändern geht später in den Einstellungen.",
                Font = new Font("Segoe UI", 9.5F), ForeColor = Fenster.DIM,
                Location = new Point(Fenster.S(24), Fenster.S(56)), Size = new Size(Fenster.S(512), Fenster.S(40)) });
            pfad = new TextBox { Text = vorschlag, Font = new Font("Segoe UI", 10.5F), BackColor = Fenster.KARTE_HELL, ForeColor = Fenster.TEXT, BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(Fenster.S(24), Fenster.S(108)), Size = new Size(Fenster.S(394), Fenster.S(28)) };
            // Each keystroke queries free space again.
            pfad.TextChanged += (s, e) => PlatzZeigen();
            Controls.Add(pfad);
            var wahl = new Knopf { Text = "Ändern …", Font = new Font("Segoe UI Semibold", 9.5F),
                Location = new Point(Fenster.S(428), Fenster.S(106)), Size = new Size(Fenster.S(108), Fenster.S(32)) };
            wahl.Click += (s, e) => Waehlen();
            Controls.Add(wahl);
            platz = new Label { Font = new Font("Segoe UI", 9F), ForeColor = Fenster.DIM,
                Location = new Point(Fenster.S(24), Fenster.S(144)), Size = new Size(Fenster.S(512), Fenster.S(20)) };
            Controls.Add(platz);
            fehler = new Label { Font = new Font("Segoe UI Semibold", 9F), ForeColor = Fenster.WARN,
                Location = new Point(Fenster.S(24), Fenster.S(166)), Size = new Size(Fenster.S(512), Fenster.S(36)) };
            Controls.Add(fehler);
            var jetzt = new Knopf { Primaer = true, Text = knopfText, Font = new Font("Segoe UI Black", 12F),
                Location = new Point(Fenster.S(330), Fenster.S(212)), Size = new Size(Fenster.S(206), Fenster.S(40)) };
            jetzt.Click += (s, e) => Bestaetigen();
            Controls.Add(jetzt);
            var nein = new Knopf { Text = "Abbrechen", Font = new Font("Segoe UI Semibold", 9.5F),
                Location = new Point(Fenster.S(196), Fenster.S(214)), Size = new Size(Fenster.S(124), Fenster.S(36)) };
            nein.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(nein);
            // Shows the space line for the suggested path before any edit.
            PlatzZeigen();
        }
        private void Waehlen()
        {
            using (var dialog = new FolderBrowserDialog { Description = "Wohin soll TCG CArd? (Darin entsteht der Ordner \"TCG CArd\".)", ShowNewFolderButton = true })
            {
                // Trimming a trailing separator makes GetDirectoryName return the parent, e.g.
                // "D:\Spiele\TCG CArd\" gives "D:\Spiele". A malformed path throws
                // ArgumentException, which is ignored so the browser still opens without a preset.
                try { string eltern = Path.GetDirectoryName(pfad.Text.TrimEnd(Path.DirectorySeparatorChar)); if (!string.IsNullOrEmpty(eltern) && Directory.Exists(eltern)) dialog.SelectedPath = eltern; } catch (ArgumentException) { }
                // Setting Text raises TextChanged, so the space line updates for the new folder.
                if (dialog.ShowDialog(this) == DialogResult.OK) pfad.Text = Aktualisierer.ZielOrdner(dialog.SelectedPath);
            }
        }
        private void PlatzZeigen()
        {
            // Any earlier error disappears as soon as the path changes.
            fehler.Text = "";
            // A negative value means free space is unknown; relative paths are never queried.
            long frei = Path.IsPathRooted(pfad.Text) ? Aktualisierer.FreierPlatz(pfad.Text) : -1;
            var kultur = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
            // Example: 3221225472 / 1073741824 is 3.0, shown as "3,0" with the German decimal
            // comma.
            if (frei < 0) { platz.Text = gebraucht > 0 ? "Gebraucht: etwa " + (gebraucht / 1073741824.0).ToString("0.0", kultur) + " GB" : ""; platz.ForeColor = Fenster.DIM; return; }
            platz.Text = "Frei auf dem Laufwerk: " + (frei / 1073741824.0).ToString("0.0", kultur) + " GB" +
                (gebraucht > 0 ? "  ·  gebraucht: etwa " + (gebraucht / 1073741824.0).ToString("0.0", kultur) + " GB" : "");
            // The warning colour needs both a required size and a known shortfall.
            platz.ForeColor = gebraucht > 0 && frei < gebraucht ? Fenster.WARN : Fenster.DIM;
        }
        private void Bestaetigen()
        {
            string ordner = pfad.Text.Trim();
            // Relative paths are rejected here because GetFullPath would otherwise resolve them
            // against the current directory.
            if (ordner.Length == 0 || !Path.IsPathRooted(ordner)) { fehler.Text = "Bitte einen vollständigen Pfad wählen (z. B. D:\\Spiele\\TCG CArd)."; return; }
            try { ordner = Path.GetFullPath(ordner); } catch (Exception) { fehler.Text = "Dieser Pfad geht nicht."; return; }
            string grund = Aktualisierer.OrdnerPruefen(ordner);
            // A non-empty result is the reason text and is shown unchanged.
            if (grund.Length > 0) { fehler.Text = grund; return; }
            long frei = Aktualisierer.FreierPlatz(ordner);
            // Unknown free space does not block; only a measured shortfall does.
            if (gebraucht > 0 && frei >= 0 && frei < gebraucht)
            { fehler.Text = "Auf diesem Laufwerk ist nicht genug Platz."; return; }
            // Ordner is set before closing so it is ready when ShowDialog returns.
            Ordner = ordner; DialogResult = DialogResult.OK; Close();
        }
    }
}
