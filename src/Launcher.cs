/*
 * Turns release-note text into Feature records and shows them as full-width cards (FeatureKarte)
 * or image tiles (FeatureKachel). Lesen splits the text by line: "# " headings start a feature, "-
 * " lines become bullet points, and all other lines become paragraphs. Bild picks an image name by
 * keyword and caches the loaded image by that name, so controls showing the same name share one
 * Image. Both controls draw through the shared helpers BildZeichnen and Pille. FeatureKarte fixes
 * its height in the constructor by measuring the same vertical steps that OnPaint later draws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TcgLauncher
{
    // Neuerungen — die Überschriften und Absätze der Versionsnotizen als
    // Feature-Kacheln mit Bild im Spielstil.
    internal sealed class Feature
    {
        /// <summary>
        /// Text before ": " in the heading, or empty when the heading has no such prefix.
        /// </summary>
        public string Kategorie = "";
        public string Titel = "";
        /// <summary>
        /// Plain lines, trimmed, in input order.
        /// </summary>
        public readonly List<string> Absaetze = new List<string>();
        /// <summary>
        /// Lines that began with "- ", stored without that marker.
        /// </summary>
        public readonly List<string> Punkte = new List<string>();
    }

    internal static class Neuigkeiten
    {
        /// <summary>
        /// Rows are checked from top to bottom, and the first keyword found as a substring wins, so
        /// "kartenspiel" must come before "karten". Short keywords like "bar" match any text
        /// containing them. For example, "Neuer Kartenspiel-Modus" lowercases to a string
        /// containing "kartenspiel" and yields news_duell.
        /// </summary>
        static readonly string[,] BILDER = {
            { "charakter", "news_editor" }, { "figur", "news_editor" }, { "editor", "news_editor" },
            { "kundschaft", "news_kundschaft" }, { "kunden", "news_kundschaft" },
            { "kino", "news_kino" }, { "plakat", "news_kino" }, { "film", "news_kino" },
            { "kartenspiel", "news_duell" }, { "nachtschw", "news_duell" }, { "duell", "news_duell" },
            { "turnier", "news_duell" }, { "karten", "news_duell" },
            { "keller", "news_keller" }, { "bar", "news_keller" },
            { "versand", "news_versand" }, { "paket", "news_versand" },
            { "club", "news_keller" },
            { "lager", "news_laden" }, { "regal", "news_laden" }, { "laden", "news_laden" }, { "einrichtung", "news_laden" },
            { "mitspieler", "news_mitspieler" }, { "mehrspieler", "news_mitspieler" }, { "server", "news_mitspieler" },
            { "launcher", "news_launcher" },
        };
        /// <summary>
        /// Holds whatever Bilder.Laden returned, null included, so each name is loaded at most
        /// once. The images are shared across controls, and neither control disposes them.
        /// </summary>
        static readonly Dictionary<string, Image> bilder = new Dictionary<string, Image>();

        public static List<Feature> Lesen(string notizen)
        {
            List<Feature> features = new List<Feature>();
            // Null or empty input gives an empty list.
            if (string.IsNullOrEmpty(notizen)) return features;
            Feature aktuell = null;
            // Removing "\r" lets CRLF and LF input split the same way.
            foreach (string roh in notizen.Replace("\r", "").Split('\n'))
            {
                string zeile = roh.Trim();
                if (zeile.Length == 0) continue;
                // The space is required, so "#Titel" is stored as a paragraph. Lines are trimmed
                // first, so indented headings still count.
                if (zeile.StartsWith("# "))
                {
                    aktuell = new Feature();
                    string titel = zeile.Substring(2).Trim();
                    int doppelpunkt = titel.IndexOf(": ", StringComparison.Ordinal);
                    // The text is split only when ": " sits at index 1 to 28. For "Kino: Neue
                    // Plakate" the index is 4, giving Kategorie "Kino" and Titel "Neue Plakate". A
                    // longer prefix, or a leading ": ", leaves the whole text as the title.
                    if (doppelpunkt > 0 && doppelpunkt <= 28)
                    {
                        aktuell.Kategorie = titel.Substring(0, doppelpunkt).Trim();
                        aktuell.Titel = titel.Substring(doppelpunkt + 2).Trim();
                    }
                    else aktuell.Titel = titel;
                    features.Add(aktuell);
                    continue;
                }
                // Text before the first heading goes into a feature with an empty category and
                // title.
                if (aktuell == null) { aktuell = new Feature(); features.Add(aktuell); }
                // A "-" without a following space is treated as a paragraph.
                if (zeile.StartsWith("- ")) aktuell.Punkte.Add(zeile.Substring(2).Trim());
                else aktuell.Absaetze.Add(zeile);
            }
            return features;
        }

        public static string BildFuer(Feature f)
        {
            // All keywords are tried against the category before the title, so a category match
            // outranks a title match. Null fields are treated as empty.
            foreach (string probe in new[] { f.Kategorie, f.Titel })
            {
                string suche = (probe ?? "").ToLowerInvariant();
                if (suche.Length == 0) continue;
                for (int i = 0; i < BILDER.GetLength(0); i++)
                    if (suche.Contains(BILDER[i, 0])) return BILDER[i, 1];
            }
            // Fallback when no keyword matches either field.
            return "news_laden";
        }

        public static Image Bild(Feature f)
        {
            string name = BildFuer(f);
            Image bild;
            // On a cache miss, the image is loaded and stored under its name.
            if (!bilder.TryGetValue(name, out bild)) { bild = Bilder.Laden(name); bilder[name] = bild; }
            return bild;
        }

        // Zeichnet ein Bild mittig zugeschnitten und füllend in ein
        // abgerundetes Rechteck.
        public static void BildZeichnen(Graphics g, Image bild, RectangleF ziel, float radius)
        {
            if (bild == null) return;
            // The larger ratio scales the image so it covers the whole target, and the source
            // rectangle is the centred part that fits. For a 400x300 image in a 200x100 target,
            // the ratios are 0.5 and 0.333, so faktor is 0.5 and the source is 400x200 starting at
            // y=50.
            float faktor = Math.Max(ziel.Width / bild.Width, ziel.Height / bild.Height);
            float breite = ziel.Width / faktor, hoehe = ziel.Height / faktor;
            RectangleF quelle = new RectangleF((bild.Width - breite) / 2f, (bild.Height - hoehe) / 2f, breite, hoehe);
            using (GraphicsPath pfad = Fenster.Rund(ziel, radius))
            {
                // The previous clip is restored after drawing so later painting isn't confined to
                // the rounded shape. The saved region is then disposed.
                Region alt = g.Clip;
                g.SetClip(pfad, CombineMode.Intersect);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(bild, ziel, quelle, GraphicsUnit.Pixel);
                g.Clip = alt;
                alt.Dispose();
                // The border is drawn after the clip is restored, so the stroke isn't cut along
                // the path.
                using (Pen rand = new Pen(Color.FromArgb(90, Fenster.LINIE))) g.DrawPath(rand, pfad);
            }
        }

        // Kleine Akzentpille; gibt die Höhe zurück.
        public static float Pille(Graphics g, string text, float x, float y, Font schrift)
        {
            // An empty text draws nothing and adds no height.
            if (string.IsNullOrEmpty(text)) return 0f;
            string gross = text.ToUpperInvariant();
            Size groesse = TextRenderer.MeasureText(gross, schrift, Size.Empty, TextFormatFlags.NoPadding);
            // The text size plus padding sets the field, and a radius of half its height gives a
            // capsule shape.
            RectangleF feld = new RectangleF(x, y, groesse.Width + Fenster.S(14), groesse.Height + Fenster.S(6));
            using (GraphicsPath pfad = Fenster.Rund(feld, feld.Height / 2))
            {
                using (SolidBrush fuellung = new SolidBrush(Color.FromArgb(70, Fenster.AKZENT)))
                using (Pen rand = new Pen(Color.FromArgb(160, Fenster.AKZENT)))
                {
                    g.FillPath(fuellung, pfad);
                    g.DrawPath(rand, pfad);
                }
            }
            TextRenderer.DrawText(g, gross, schrift, Rectangle.Round(feld), Fenster.AKZENT_HELL,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Only the height is returned, which callers use to advance their y position.
            return feld.Height;
        }
    }

    // Feature-Karte mit Bild, volle Breite.
    internal sealed class FeatureKarte : Control
    {
        private readonly Feature feature;
        private readonly Image bild;
        /// <summary>
        /// These are computed once from the constructor width and are not updated if the control is
        /// resized later.
        /// </summary>
        private int textX, textBreite, bildBreite, bildHoehe;
        /// <summary>
        /// The fonts are owned by this control and released in Dispose.
        /// </summary>
        private readonly Font titel = new Font("Segoe UI Semibold", 13.5f);
        private readonly Font text = new Font("Segoe UI", 10f);
        private readonly Font pille = new Font("Segoe UI Semibold", 7.5f);
        private const TextFormatFlags UMBRUCH = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

        public FeatureKarte(Feature f, int breite)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            feature = f;
            bild = Neuigkeiten.Bild(f);
            BackColor = Fenster.KARTE;
            Margin = new Padding(0, 0, 0, Fenster.S(12));
            Width = breite;
            int p = Fenster.S(14);
            // Without an image, the image size is zero and the text starts at the padding.
            bildBreite = bild != null ? Fenster.S(210) : 0;
            bildHoehe = bild != null ? Fenster.S(124) : 0;
            textX = p + (bild != null ? bildBreite + Fenster.S(18) : 0);
            textBreite = breite - textX - p;
            // The height is the larger of two values: the image block with padding above and
            // below, or the measured text (Messen already includes the top padding) plus bottom
            // padding.
            Height = Math.Max(p * 2 + bildHoehe, Messen() + p);
        }

        /// <summary>
        /// Mirrors OnPaint's vertical steps: top padding, pill plus gap, title, paragraphs, then
        /// bullets at reduced width.
        /// </summary>
        private int Messen()
        {
            int h = Fenster.S(14);
            if (!string.IsNullOrEmpty(feature.Kategorie)) h += TextRenderer.MeasureText("A", pille).Height + Fenster.S(14);
            if (!string.IsNullOrEmpty(feature.Titel)) h += TextRenderer.MeasureText(feature.Titel, titel,
                new Size(textBreite, 0), UMBRUCH).Height + Fenster.S(6);
            foreach (string a in feature.Absaetze) h += TextRenderer.MeasureText(a, text, new Size(textBreite, 0), UMBRUCH).Height + Fenster.S(4);
            // The width is reduced by the same indent OnPaint uses for bullet text.
            foreach (string p in feature.Punkte) h += TextRenderer.MeasureText(p, text, new Size(textBreite - Fenster.S(16), 0), UMBRUCH).Height + Fenster.S(3);
            return h;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset puts the one-pixel outline on pixel centres and keeps it inside
            // the control.
            RectangleF rand = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath pfad = Fenster.Rund(rand, Fenster.S(12)))
            using (SolidBrush fuellung = new SolidBrush(Fenster.KARTE_HELL))
            using (Pen linie = new Pen(Fenster.LINIE))
            {
                g.FillPath(fuellung, pfad);
                g.DrawPath(linie, pfad);
            }
            int abstand = Fenster.S(14);
            // The image sits top-left, and all text is laid out from textX in a column of
            // textBreite.
            if (bild != null) Neuigkeiten.BildZeichnen(g, bild, new RectangleF(abstand, abstand, bildBreite, bildHoehe), Fenster.S(9));
            float y = abstand;
            // Each block advances y by its returned height plus a fixed gap.
            if (!string.IsNullOrEmpty(feature.Kategorie)) y += Neuigkeiten.Pille(g, feature.Kategorie, textX, y, pille) + Fenster.S(8);
            if (!string.IsNullOrEmpty(feature.Titel)) y += Schreiben(g, feature.Titel, titel, Color.White, textX, y, textBreite) + Fenster.S(6);
            foreach (string a in feature.Absaetze) y += Schreiben(g, a, text, Fenster.TEXT, textX, y, textBreite) + Fenster.S(4);
            foreach (string p in feature.Punkte)
            {
                // Each bullet dot is drawn to the left of the indented text.
                using (SolidBrush punkt = new SolidBrush(Fenster.AKZENT))
                    g.FillEllipse(punkt, textX + Fenster.S(2), y + Fenster.S(7), Fenster.S(5), Fenster.S(5));
                y += Schreiben(g, p, text, Fenster.DIM, textX + Fenster.S(16), y, textBreite - Fenster.S(16)) + Fenster.S(3);
            }
        }

        /// <summary>
        /// The measured wrapped height is returned so callers can stack blocks. The drawing
        /// rectangle gets two extra pixels beyond that height.
        /// </summary>
        private static int Schreiben(Graphics g, string inhalt, Font schrift, Color farbe, float x, float y, int breite)
        {
            Size groesse = TextRenderer.MeasureText(inhalt, schrift, new Size(breite, 0), UMBRUCH);
            TextRenderer.DrawText(g, inhalt, schrift, new Rectangle((int)x, (int)y, breite, groesse.Height + 2), farbe, UMBRUCH);
            return groesse.Height;
        }

        /// <summary>
        /// Only the fonts are disposed; the image belongs to the shared cache.
        /// </summary>
        protected override void Dispose(bool aufraeumen)
        {
            if (aufraeumen) { titel.Dispose(); text.Dispose(); pille.Dispose(); }
            base.Dispose(aufraeumen);
        }
    }

    // Kachel: 16:9-Bild oben, darunter Pille + Titel, Hover-Highlight.
    internal sealed class FeatureKachel : Control
    {
        private readonly Feature feature;
        private readonly Image bild;
        /// <summary>
        /// Set by mouse enter and cleared on leave, and each change triggers a repaint.
        /// </summary>
        private bool ueber;
        private readonly Font titel = new Font("Segoe UI Semibold", 9.5f);
        private readonly Font pille = new Font("Segoe UI Semibold", 7f);

        public FeatureKachel(Feature f)
        {
            // WinForms accepts Color.Transparent as BackColor only when
            // SupportsTransparentBackColor is set.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            feature = f;
            bild = Neuigkeiten.Bild(f);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { ueber = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { ueber = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A factor of 0.56 approximates 16:9, so a width of 320 gives an image height of 179.
            int bildHoehe = (int)(Width * 0.56f);
            RectangleF bildRect = new RectangleF(0.5f, 0.5f, Width - 1.5f, bildHoehe);
            // BildZeichnen returns without drawing when the image is null.
            Neuigkeiten.BildZeichnen(g, bild, bildRect, Fenster.S(8));
            if (ueber)
                using (GraphicsPath pfad = Fenster.Rund(bildRect, Fenster.S(8)))
                using (Pen licht = new Pen(Fenster.AKZENT, 2f)) g.DrawPath(licht, pfad);
            if (!string.IsNullOrEmpty(feature.Kategorie))
                Neuigkeiten.Pille(g, feature.Kategorie, Fenster.S(6), bildHoehe - Fenster.S(24), pille);
            // With no title, the first paragraph is used instead, or an empty string if there is
            // none.
            string inhalt = string.IsNullOrEmpty(feature.Titel)
                ? (feature.Absaetze.Count > 0 ? feature.Absaetze[0] : "") : feature.Titel;
            // The text fills the space below the image and ends in an ellipsis when it doesn't
            // fit, and it turns white on hover.
            TextRenderer.DrawText(g, inhalt, titel, new Rectangle(0, bildHoehe + Fenster.S(6), Width, Height - bildHoehe - Fenster.S(6)),
                ueber ? Color.White : Fenster.TEXT, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }

        protected override void Dispose(bool aufraeumen)
        {
            // Only the fonts are released here; the image is not disposed.
            if (aufraeumen) { titel.Dispose(); pille.Dispose(); }
            base.Dispose(aufraeumen);
        }
    }
}
