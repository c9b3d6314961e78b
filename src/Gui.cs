/*
 * Custom-drawn Windows Forms controls for the launcher, plus a loader for images embedded in the
 * assembly. Most controls switch on user painting and double buffering and draw themselves from
 * the colours, the scaling helper S and the rounded-path helper Rund of Fenster, so changing those
 * changes every control at once. Images from Bilder.Laden go into Banner.Bild, which cross-fades
 * them on a 40 ms timer. Seite paints rounded card backgrounds for rectangles registered
 * beforehand, and LogListe colours each log line from its text and keeps at most 2000 lines.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;

namespace TcgLauncher {

    // Die Bilder aus dem Spiel, als Ressourcen im Launcher eingebettet.
    internal static class Bilder {

        /// <summary>
        /// Each row pairs a resource base name (column 0) with a caption (column 1); Laden turns a
        /// name into "TcgLauncher.galerie.&lt;name&gt;.jpg".
        /// </summary>
        public static readonly string[,] GALERIE = {
            {"front",        "Dein Laden bei Nacht"},
            {"laden_kunden", "Kundschaft mit Stil und Gesten"},
            {"editor",       "Deine eigene Figur"},
            {"spieltisch",   "Duelle am Spieltisch"},
            {"kino_reihen",  "Filmplakate im Pornokino"},
            {"keller",       "Der Spielkeller"},
            {"bar",          "Die Bar im Keller"},
            {"kino",         "Das Kino im Keller"},
            {"gang",         "Der Verkaufsraum"}
        };

        /// <summary>
        /// Returns null when the resource is not embedded; Banner.Bild ignores null, so a missing
        /// picture simply leaves the banner without it.
        /// </summary>
        public static Image Laden(string name) {
            using (Stream stream = Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("TcgLauncher.galerie." + name + ".jpg")) {
                if (stream == null) return null;            // Ressource fehlt: der Rahmen bleibt leer

                // Das Bild aus dem Stream kopieren, damit es den Strom überlebt
                MemoryStream speicher = new MemoryStream();
                // GDI+ needs the source stream to stay open for as long as the image lives, so the
                // bytes are copied into a MemoryStream that is deliberately left open instead of
                // reading the resource stream disposed by the using block.
                stream.CopyTo(speicher);
                // Rewind after copying; otherwise Image.FromStream would start reading at the end
                // of the data.
                speicher.Position = 0;
                return Image.FromStream(speicher);
            }
        }
    }

    // Eine Seite, die ihre Karten als abgerundete Flaechen selbst zeichnet.
    sealed class Seite : Panel {
        /// <summary>
        /// Card rectangles in client coordinates, painted in the order added; entries are only ever
        /// added, so registering the same rectangle twice draws it twice.
        /// </summary>
        readonly List<Rectangle> karten = new List<Rectangle>();

        public Seite() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The page ground; cards are painted on top of it.
            BackColor = Fenster.GRUND;
        }

        /// <summary>
        /// Does not invalidate, so cards should be added before the page is shown, or Invalidate
        /// called afterwards.
        /// </summary>
        public void Karte(Rectangle flaeche) { karten.Add(flaeche); }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (Rectangle flaeche in karten) {
                // Inset by half a pixel so the 1-pixel pen falls on pixel centres and stays inside
                // the card; a 0,0,100,50 card becomes 0.5,0.5,98.5,48.5 with its right edge at 99.
                RectangleF rahmen = new RectangleF(flaeche.X + 0.5f, flaeche.Y + 0.5f,
                                                   flaeche.Width - 1.5f, flaeche.Height - 1.5f);
                using (GraphicsPath b = Fenster.Rund(rahmen, Fenster.S(14)))
                using (SolidBrush fuellung = new SolidBrush(Fenster.KARTE))
                using (Pen linie = new Pen(Fenster.LINIE)) {
                    // Fill first, outline second, so the outline is not painted over.
                    g.FillPath(fuellung, b);
                    g.DrawPath(linie, b);
                }
            }
        }
    }

    // Das blendende Bilderband in der Seitenleiste
    sealed class Banner : Control {
        /// <summary>
        /// Images with their captions in insertion order; index and naechstes point into this list.
        /// </summary>
        readonly List<KeyValuePair<Image, string>> bilder = new List<KeyValuePair<Image, string>>();
        /// <summary>
        /// 40 ms per tick gives 25 ticks per second, the base for both the waiting time and the
        /// fade speed.
        /// </summary>
        readonly Timer takt = new Timer { Interval = 40 };
        int index;          // das gezeigte Bild
        /// <summary>
        /// -1 means no fade is running; any other value is the image being faded in.
        /// </summary>
        int naechstes = -1; // wohin gerade geblendet wird
        /// <summary>
        /// Opacity of the incoming image; it can end slightly above 1, which OnPaint clamps.
        /// </summary>
        float blende;       // 0..1
        /// <summary>
        /// Milliseconds waited since the last fade started; reset by Umblenden.
        /// </summary>
        int gewartet;
        /// <summary>
        /// Fraction of the height covered by the darkening gradient; 0.6 starts it 40% from the
        /// top.
        /// </summary>
        public float Verlauf = 0.6f; // wie weit der Abdunkelnde Verlauf hochreicht

        public Banner() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            // The timer only drives Weiter; it is started by Bild once a second image exists.
            takt.Tick += delegate { Weiter(); };
        }

        // Ein Bild mit seiner Unterschrift. Sie steht in einer Pille OBEN, der Verlauf ist unten.
        public void Bild(Image bild, string unterschrift) {
            if (bild == null) return;               // fehlt die Datei, bleibt der Rahmen leer
            bilder.Add(new KeyValuePair<Image, string>(bild, unterschrift));
            // A single image never cycles, so the hand cursor and the timer appear only from the
            // second image on.
            if (bilder.Count > 1) {
                Cursor = Cursors.Hand;              // Anklicken blendet weiter
                takt.Start();
            }
            Invalidate(true);
        }

        public int Anzahl { get { return bilder.Count; } }

        public void Zeigen(int i) {
            if (bilder.Count == 0) return;
            // Wraps any integer into range, negatives too: i = -1 with 3 images gives ((-1 % 3) +
            // 3) % 3 = 2. A running fade is cancelled, but the wait counter is not reset.
            index = ((i % bilder.Count) + bilder.Count) % bilder.Count;
            naechstes = -1;
            Invalidate(true);
        }

        void Weiter() {
            if (naechstes < 0) {
                // Waiting phase: 40 ms per tick, so the fade starts after 175 ticks, about 7
                // seconds.
                gewartet += takt.Interval;              // erst eine Weile stehenbleiben
                if (gewartet >= 7000) Umblenden();
                return;
            }
            // Fading phase: 0.07 per tick, 14 ticks reach 0.98 and the 15th reaches 1.05, so a
            // fade lasts about 0.6 seconds.
            blende += 0.07f;
            // When the fade completes the incoming image becomes the shown one and the waiting
            // phase resumes from the zero set in Umblenden.
            if (blende >= 1) { index = naechstes; naechstes = -1; }
            Invalidate(true);
        }

        void Umblenden() {
            // Ignored with fewer than two images or while a fade is already running, so repeated
            // clicks cannot skip ahead mid-fade.
            if (bilder.Count < 2 || naechstes >= 0) return;
            naechstes = (index + 1) % bilder.Count;
            blende = 0;
            gewartet = 0;
        }

        /// <summary>
        /// A click starts the next fade at once instead of waiting out the 7 seconds.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); Umblenden(); }

        protected override void Dispose(bool aufraeumen) {
            // Disposing the timer stops further ticks from invalidating a disposed control.
            if (aufraeumen) takt.Dispose();
            base.Dispose(aufraeumen);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            RectangleF innen = new RectangleF(0, 0, Width, Height);

            // The rounded body is set as clip, so images, ground and gradient all get the rounded
            // corners until ResetClip.
            using (GraphicsPath koerper = Fenster.Rund(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Fenster.S(14))) {
                g.SetClip(koerper);

                // Solange ein Bild noch gar nicht da ist, zeigt sich bloss die ruhige Karte.
                using (SolidBrush grund = new SolidBrush(Fenster.KARTE)) g.FillRectangle(grund, innen);
                if (bilder.Count > 0) {
                    // das alte Bild bleibt stehen, das neue faded darueber
                    Fuellen(g, bilder[index].Key, 1);
                    // The outgoing image is drawn fully opaque and the incoming one over it at the
                    // current opacity, which yields the cross-fade.
                    if (naechstes >= 0) Fuellen(g, bilder[naechstes].Key, Math.Min(1, blende));
                }

                // Der Verlauf dunkelt nur den unteren Teil ab, die Schrift sitzt ganz oben.
                RectangleF verlauf = new RectangleF(0, Height * (1 - Verlauf), Width, Height * Verlauf + 1);
                // Runs from transparent at the top of the band to alpha 235 of the page ground at
                // the bottom, blending the picture into the page.
                using (LinearGradientBrush kante = new LinearGradientBrush(verlauf,
                           Color.FromArgb(0, Fenster.GRUND), Color.FromArgb(235, Fenster.GRUND),
                           LinearGradientMode.Vertical)) g.FillRectangle(kante, verlauf);

                // The clip is lifted before the outline so the stroke is not cut in half by its
                // own path.
                g.ResetClip();
                using (Pen rahmen = new Pen(Fenster.LINIE)) g.DrawPath(rahmen, koerper);
            }

            // Caption and dots need at least one image.
            if (bilder.Count == 0) return;
            // Caption and active dot switch over once the fade is more than half done.
            int zeigen = (naechstes >= 0 && blende > 0.5f) ? naechstes : index;
            string unterschrift = bilder[zeigen].Value;

            // Die Unterschrift in einer Pille oben links.
            if (!string.IsNullOrEmpty(unterschrift)) {
                // The font is created and disposed on every paint.
                using (Font schrift = new Font("Segoe UI Semibold", 9f)) {
                    Size mass = TextRenderer.MeasureText(unterschrift, schrift);
                    // The pill sits S(14) from the top-left corner and is S(16) wider and S(6)
                    // taller than the measured text; a radius of half its height makes the ends
                    // fully round.
                    RectangleF pille = new RectangleF(Fenster.S(14), Fenster.S(14),
                                                      mass.Width + Fenster.S(16), mass.Height + Fenster.S(6));
                    using (GraphicsPath form = Fenster.Rund(pille, pille.Height / 2))
                    using (SolidBrush brett = new SolidBrush(Color.FromArgb(170, Fenster.GRUND)))
                        g.FillPath(brett, form);
                    TextRenderer.DrawText(g, unterschrift, schrift, Rectangle.Round(pille),
                        Fenster.TEXT, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }

            // Die Punkte oben rechts zeigen, welches Bild gerade zu sehen ist.
            if (bilder.Count > 1) {
                int durchmesser = Fenster.S(7), abstand = Fenster.S(12);
                // The dot row is right-aligned: in S units it starts 18 + count × 12 from the
                // right edge, e.g. 18 + 9 × 12 = 126 for nine images.
                int x = Width - Fenster.S(18) - bilder.Count * abstand;
                for (int i = 0; i < bilder.Count; i++) {
                    // The dot of the shown image is drawn in the accent colour, all others in
                    // translucent white.
                    using (SolidBrush punkt = new SolidBrush(i == zeigen ? Fenster.AKZENT : Color.FromArgb(150, Color.White)))
                        g.FillEllipse(punkt, x + i * abstand, Fenster.S(20), durchmesser, durchmesser);
                }
            }
        }

        // Ein Bild anschneiden UND weich einblenden in einem Zug: deckungsfuehrendes GDI+.
        // Ohne das liesse sich nicht ueberblenden, weil Bilder sonst hart durchgeschaltet wuerden.
        void Fuellen(Graphics g, Image bild, float deckung) {
            // Cover scaling: the larger ratio makes the image fill both dimensions and the
            // overflow is cropped evenly. For a 300×200 control and a 600×300 image the ratios are
            // 0.5 and 0.667, so the source is 450×300 taken from x = 75, y = 0.
            float skalieren = Math.Max((float)Width / bild.Width, (float)Height / bild.Height);
            float w = Width / skalieren, hoehe = Height / skalieren;
            RectangleF quelle = new RectangleF((bild.Width - w) / 2, (bild.Height - hoehe) / 2, w, hoehe);
            // At full opacity the image is drawn directly without ImageAttributes.
            if (deckung >= 0.999f) { g.DrawImage(bild, new RectangleF(0, 0, Width, Height), quelle, GraphicsUnit.Pixel); return; }
            using (ImageAttributes weich = new ImageAttributes()) {
                // A new ColorMatrix is the identity, so setting Matrix33 scales only the alpha
                // channel by deckung.
                weich.SetColorMatrix(new ColorMatrix { Matrix33 = deckung });
                g.DrawImage(bild, new Rectangle(0, 0, Width, Height),
                    quelle.X, quelle.Y, quelle.Width, quelle.Height, GraphicsUnit.Pixel, weich);
            }
        }
    }

    // Ein schlanker Fortschrittsbalken: ruhige Bahn, akzent-farbene Fuellung.
    sealed class Balken : Control {
        /// <summary>
        /// Kept within 0..1 by the Anteil setter.
        /// </summary>
        float anteil;

        public Balken() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        public float Anteil {
            get { return anteil; }
            // Out-of-range values are clamped, e.g. 1.3 becomes 1 and -0.2 becomes 0, and the bar
            // repaints.
            set { anteil = Math.Max(0, Math.Min(1, value)); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel less in width and height so the right and bottom edges stay inside the
            // control.
            RectangleF bahn = new RectangleF(0, 0, Width - 1, Height - 1);

            // A radius of half the height turns the track into a capsule.
            using (GraphicsPath form = Fenster.Rund(bahn, Height / 2f))
            using (SolidBrush rille = new SolidBrush(Color.FromArgb(160, Fenster.KARTE_HELL)))
                g.FillPath(rille, form);

            if (anteil <= 0) return;
            // The fill is at least Height wide so its rounded ends still form a circle at small
            // values: with Width 201 and Height 8, 0.5 gives 100, while 0.01 gives 2 and is raised
            // to 8.
            RectangleF fuelle = new RectangleF(0, 0, Math.Max(Height, (Width - 1) * anteil), Height - 1);
            using (GraphicsPath form = Fenster.Rund(fuelle, Height / 2f))
            using (LinearGradientBrush verlauf = new LinearGradientBrush(
                       new RectangleF(0, 0, Width, Height), Fenster.AKZENT, Fenster.AKZENT_HELL,
                       LinearGradientMode.Horizontal))
                g.FillPath(verlauf, form);
        }
    }

    // Ein selbst gezeichneter Knopf mit abgerundeten Kanten
    sealed class Knopf : Control {
        /// <summary>
        /// Style flags are checked in OnPaint in the order Nav, Primaer or Gefahr, Umschalter,
        /// default; the first one set decides the look.
        /// </summary>
        public bool Primaer, Gefahr, Nav, Umschalter;
        /// <summary>
        /// Highlights the Nav and Umschalter styles and picks the colour of the Unter line.
        /// </summary>
        public bool Aktiv;
        /// <summary>
        /// A non-empty Unter switches non-Nav buttons to a two-line layout with this text beneath.
        /// </summary>
        public string Unter = "";
        /// <summary>
        /// Hover and press state, set by the mouse handlers and read only in OnPaint.
        /// </summary>
        bool ueber, gedrueckt;

        public Knopf() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) { ueber = true;  Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed state, so dragging off a pressed button does not leave
        /// it dark.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { ueber = false; gedrueckt = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { gedrueckt = true;  Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e)   { gedrueckt = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) {
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate(); base.OnEnabledChanged(e);
        }
        /// <summary>
        /// The caption is drawn in OnPaint, so a text change needs a repaint.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF bahn = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);

            Color fuellung, text;
            // Color.Empty means no outline; Nav and Primaer or Gefahr leave it empty.
            Color linie = Color.Empty;
            if (Nav) {                           // der Navigations-Knopf: Text linksbuendig
                fuellung = Aktiv ? Fenster.KARTE_HELL : (ueber ? Fenster.KARTE : Fenster.LEISTE);
                text     = Aktiv ? Color.White : Fenster.DIM;
            } else if (Primaer || Gefahr) {
                Color akz = Gefahr ? Color.FromArgb(150, 30, 40) : Fenster.AKZENT;
                Color hel = Gefahr ? Color.FromArgb(190, 45, 55) : Fenster.AKZENT_HELL;
                Color dun = Gefahr ? Color.FromArgb(110, 20, 30) : Fenster.AKZENT_DUNKEL;
                // Disabled overrides pressed and hover; pressed overrides hover.
                fuellung = !Enabled ? Fenster.LINIE : (gedrueckt ? dun : (ueber ? hel : akz));
                text     = Enabled ? Color.White : Fenster.DIM;
            } else if (Umschalter) {
                fuellung = Aktiv ? Color.FromArgb(70, Fenster.AKZENT) : (ueber ? Fenster.LINIE : Fenster.KARTE_HELL);
                text     = Aktiv ? Color.White : Fenster.TEXT;
                linie    = Aktiv ? Fenster.AKZENT : Fenster.LINIE;
            } else {
                fuellung = !Enabled ? Fenster.KARTE : (ueber ? Fenster.LINIE : Fenster.KARTE_HELL);
                text     = Enabled ? Fenster.TEXT : Fenster.DIM;
                linie    = Fenster.LINIE;
            }

            // Corner radius as a share of the height: Primaer 0.22, Nav 0.25, all others including
            // Gefahr 0.3; at height 40 that gives 8.8, 10 and 12.
            using (GraphicsPath form = Fenster.Rund(bahn, Height * (Primaer ? 0.22f : (Nav ? 0.25f : 0.3f))))
            using (SolidBrush bett = new SolidBrush(fuellung)) {
                g.FillPath(bett, form);
                // An active toggle gets a 2-pixel border, all other outlines 1 pixel.
                if (linie != Color.Empty) using (Pen rahmen = new Pen(linie, Umschalter && Aktiv ? 2f : 1f)) g.DrawPath(rahmen, form);
            }

            // Nav buttons draw an accent bar over the middle 60% of the left edge when active and
            // left-aligned text starting S(18) in.
            if (Nav) {
                if (Aktiv) using (SolidBrush strich = new SolidBrush(Fenster.AKZENT))
                    g.FillRectangle(strich, 0, Height * 0.2f, Fenster.S(4), Height * 0.6f);
                Rectangle feld = new Rectangle(Fenster.S(18), 0, Width - Fenster.S(18), Height);
                TextRenderer.DrawText(g, Text, Font, feld, text, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            } else if (!string.IsNullOrEmpty(Unter)) {
                // The main text is bottom-aligned in the upper 62% and the Unter line sits in the
                // lower 40% from 60% down, so the two areas overlap slightly.
                Rectangle oben = new Rectangle(0, 0, Width, (int)(Height * 0.62f));
                TextRenderer.DrawText(g, Text, Font, oben, text, TextFormatFlags.Bottom | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
                using (Font klein = new Font("Segoe UI", 8.5f))
                TextRenderer.DrawText(g, Unter, klein, new Rectangle(0, (int)(Height * 0.6f), Width, (int)(Height * 0.4f)),
                    Aktiv ? Fenster.TEXT : Fenster.DIM, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
            } else {
                // Plain buttons centre a single line in the whole body.
                TextRenderer.DrawText(g, Text, Font, Rectangle.Round(bahn), text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }
    }

    // Protokoll mit Farben je nach Bedeutung; Ctrl+C kopiert die markierten Zeilen
    sealed class LogListe : ListBox {
        /// <summary>
        /// Upper limit of kept lines; the oldest are dropped first.
        /// </summary>
        const int MAX = 2000;
        /// <summary>
        /// Own dark background, used for the control and for every unselected row.
        /// </summary>
        static readonly Color GRUND = Color.FromArgb(14, 7, 17);

        public LogListe() {
            // Variable item height lets long wrapped lines grow via OnMeasureItem.
            DrawMode = DrawMode.OwnerDrawVariable;
            BorderStyle = BorderStyle.None;        // der Seitenrand macht die Karte selbst
            this.BackColor = GRUND;
            this.ForeColor = Fenster.TEXT;
            this.Font = new Font("Consolas", 9f);
            // Lets the list take any height instead of snapping to whole rows.
            IntegralHeight = false;
            // Multiple selection so Ctrl+C can copy several lines.
            SelectionMode = SelectionMode.MultiExtended;
        }

        public void Zeile(string text) {
            // erst pruefen, ob die Liste am Ende steht, BEVOR geaendert wird
            int zeilen = Math.Max(1, ClientSize.Height / Math.Max(1, Fenster.S(15)));
            // Counts as at the bottom when the top row is within the visible rows plus one of the
            // end: with 100 items and 20 rows, TopIndex 79 or more.
            bool unten = Items.Count == 0 || TopIndex >= Items.Count - zeilen - 1;
            // BeginUpdate suppresses redraws while the line is added and the oldest lines are
            // removed.
            BeginUpdate();
            Items.Add(text);
            while (Items.Count > MAX) Items.RemoveAt(0);
            EndUpdate();
            // Only follows new lines if the list was already at the bottom; a user scrolled up is
            // not pulled down.
            if (unten) TopIndex = Math.Max(0, Items.Count - 1);
        }

        public void Leeren() { Items.Clear(); }

        public static Color Farbe(string text) {
            // das vorangestellte [HH:mm:ss] ueberspringen, damit der Anfang der Meldung zaehlt
            string inhalt = text.Length > 11 && text[0] == '[' ? text.Substring(11) : text;
            // Checks run from red to plain, and the first match wins, so an error marker beats
            // e.g. a leading "+ ". The two-space prefixes must match exactly.
            if (inhalt.StartsWith("FEHLER") || inhalt.Contains("DEFEKT") || inhalt.StartsWith("Diebstahl") ||
                inhalt.StartsWith("Abgewiesen") || inhalt.Contains("NICHT gesichert") ||
                inhalt.StartsWith("  Geht nicht") || inhalt.StartsWith("  Unbekannter")) return Fenster.SCHLECHT;
            if (inhalt.StartsWith("+ ") || inhalt.Contains("betritt den Laden") ||
                inhalt.StartsWith("AUFSTIEG") || inhalt.StartsWith("Ziel geschafft")) return Fenster.GUT;
            if (inhalt.StartsWith("- ") || inhalt.StartsWith("Verbindung getrennt") || inhalt.StartsWith("Ruhemodus")) return Fenster.WARN;
            if (inhalt.StartsWith("> ")) return Fenster.AKZENT_HELL;
            if (inhalt.StartsWith("Einladungscode") || inhalt.StartsWith("Erreichbar unter")) return Color.FromArgb(120, 220, 255);
            // Lines containing " | Konto " are dimmed.
            if (inhalt.Contains(" | Konto ")) return Fenster.DIM;
            return Fenster.TEXT;
        }

        protected override void OnMeasureItem(MeasureItemEventArgs e) {
            if (e.Index < 0 || e.Index >= Items.Count) return;
            // Measured with word wrap at the client width minus S(28), at least 50, so the wrap is
            // somewhat narrower than the drawn area.
            Size s = TextRenderer.MeasureText(Convert.ToString(Items[e.Index]), this.Font,
                new Size(Math.Max(50, this.ClientSize.Width - Fenster.S(28)), 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            // List box items cannot be taller than 255 pixels, so very long entries are capped and
            // clipped.
            e.ItemHeight = Math.Min(255, s.Height + Fenster.S(2));
        }

        protected override void OnDrawItem(DrawItemEventArgs e) {
            if (e.Index < 0 || e.Index >= Items.Count) return;
            // Selected rows get the line colour as background instead of the list ground.
            bool markiert = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush grund = new SolidBrush(markiert ? Fenster.LINIE : GRUND))
                e.Graphics.FillRectangle(grund, e.Bounds);
            string text = Convert.ToString(Items[e.Index]);
            Rectangle rahmen = new Rectangle(e.Bounds.X + Fenster.S(6), e.Bounds.Y + Fenster.S(1),
                                             e.Bounds.Width - Fenster.S(10), e.Bounds.Height);
            // Each line is coloured by Farbe from its own text on every draw.
            TextRenderer.DrawText(e.Graphics, text, this.Font, rahmen, Farbe(text),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // Ctrl+C copies the selected lines, one per line of clipboard text, in list order.
            if (e.Control && e.KeyCode == Keys.C && SelectedItems.Count > 0) {
                List<string> teile = new List<string>();
                foreach (object o in SelectedItems) teile.Add(Convert.ToString(o));
                Clipboard.SetText(string.Join(Environment.NewLine, teile));
            }
        }
    }
}
