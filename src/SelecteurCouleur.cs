/*
 * Shows a borderless pop-up of colour swatches and a hex-code box, and reports the picked colour
 * through Choisie and DialogResult.OK. The constructor lays out every swatch once as a Case with
 * its rectangle, in pixels already scaled by the factor. OnPaint draws the swatches, the mouse
 * handlers hit-test the same list, and Enter or the OK button parse the typed code. Picking a
 * swatch or a valid code sets Choisie, marks the result OK and closes; Escape or losing activation
 * closes without setting OK. PlacerSous belongs after construction, since it clamps with the final
 * Width and Height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Pointeur
{
    /// <summary>
    /// Sélecteur de couleur maison : une fenêtre sans bord, ouverte sous le
    /// bouton, avec la charte Priraro, un nuancier et la saisie d'un code.
    ///
    /// Pourquoi pas la boîte Windows : elle est native, dépasse la zone de
    /// travail quand elle s'ouvre sous le bouton, et large elle mange le
    /// panneau.
    /// </summary>
    internal sealed class SelecteurCouleur : Form
    {
        private static readonly Color Violet = Color.FromArgb(90, 0, 160);

        /// <summary>
        /// La charte Priraro : les violets, turquoise claire, verte éclatante,
        /// jaune, blanc, noir.
        /// </summary>
        internal static readonly Color[] Charte = new Color[]
        {
            Color.FromArgb(90, 0, 160),    // Violet foncé (principale)
            Color.FromArgb(112, 0, 192),   // Violet changeant (alternative)
            Color.FromArgb(190, 51, 254),  // Mauve (alternative)
            Color.FromArgb(64, 240, 224),  // Turquoise claire
            Color.FromArgb(16, 198, 102),  // Verte éclatante
            Color.FromArgb(255, 224, 0),   // Jaune
            Color.White,
            Color.Black,
        };

        /// <summary>
        /// Scale factor that Px applies to every size and position in the layout.
        /// </summary>
        private readonly float _facteur;
        private readonly List<Case> _cases = new List<Case>();
        /// <summary>
        /// Seven characters fit '#' plus six hex digits.
        /// </summary>
        private readonly TextBox _code = new TextBox
        {
            MaxLength = 7,
            BorderStyle = BorderStyle.FixedSingle,
        };
        private readonly Button _valider = new Button
        {
            Text = "OK",
            FlatStyle = FlatStyle.Flat,
        };

        /// <summary>
        /// Top of each title line, kept so OnPaint can draw the titles above the rows laid out in
        /// the constructor.
        /// </summary>
        private readonly int _yCharte;
        private readonly int _yNuancier;
        /// <summary>
        /// Swatch under the pointer, or null. It is compared by reference, which works because each
        /// Case is created once.
        /// </summary>
        private Case _survolee;

        public SelecteurCouleur(Color actuelle, float facteur)
        {
            _facteur = facteur;
            // Alpha is forced to 255 so the ToArgb comparison in OnPaint can match an opaque
            // swatch and frame the current colour.
            Choisie = Color.FromArgb(255, actuelle);

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Pas d'AutoScale : toutes les dimensions sont des pixels déjà
            // mis à l'échelle, deux mises à l'échelle se cumuleraient.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            KeyPreview = true;

            int marge = Px(14);
            int cote = Px(28);
            // Each cell step is the swatch side plus a gap; at factor 1 that is 28 + 6 = 34
            // pixels.
            int pas = cote + Px(6);
            int hauteurTitre = Px(22);
            int y = marge;
            _yCharte = y;
            y += hauteurTitre;
            foreach (var couleur in Charte)
            {
                // _cases.Count grows by one per call, so the first-row swatches step right one
                // cell at a time.
                Ajouter(couleur, marge + (_cases.Count * pas), y, cote);
            }

            y += pas + Px(8);

            // Le nuancier : pastel en haut, sombre en bas, et une colonne de
            // gris. Teinte, clarté.
            _yNuancier = y;
            y += hauteurTitre;
            int[] teintes = { 0, 28, 52, 120, 174, 210, 270, 320 };
            double[] clartes = { 0.85, 0.70, 0.50, 0.35, 0.22 };
            // Five rows of eight hues, from light to dark, with each row ending in a gray in a
            // ninth column.
            for (int r = 0; r < clartes.Length; r++)
            {
                for (int c = 0; c < teintes.Length; c++)
                {
                    Ajouter(DepuisTeinte(teintes[c], clartes[r]), marge + (c * pas), y, cote);
                }

                // The gray falls by 0.2 of white per row, from 0.9 on the first row to 0.1 on the
                // fifth.
                int g = (int)Math.Round(255 * (0.9 - (r * 0.2)));
                Ajouter(Color.FromArgb(g, g, g), marge + (teintes.Length * pas), y, cote);
                y += pas;
            }

            y += Px(8);
            var libelle = new Label
            {
                Text = "Code",
                Location = new Point(marge, y + Px(4)),
                Size = new Size(Px(44), Px(22)),
                ForeColor = Violet,
            };
            _code.Location = new Point(marge + Px(46), y);
            _code.Size = new Size(Px(96), Px(26));
            _code.Text = EnCode(Choisie);

            _valider.Location = new Point(marge + Px(150), y - Px(1));
            _valider.Size = new Size(Px(56), Px(28));
            _valider.BackColor = Violet;
            _valider.ForeColor = Color.White;
            _valider.FlatAppearance.BorderSize = 0;
            _valider.Click += delegate { ValiderLeCode(); };

            Controls.Add(libelle);
            Controls.Add(_code);
            Controls.Add(_valider);

            // The width is nine columns minus the gap after the last one: at factor 1, 28 + 9 × 34
            // − 6 = 328 pixels.
            ClientSize = new Size((marge * 2) + (9 * pas) - Px(6), y + Px(28) + marge);
        }

        /// <summary>
        /// La couleur choisie, sans transparence.
        /// </summary>
        public Color Choisie { get; private set; }

        /// <summary>
        /// Ouvre le sélecteur sous le contrôle, dans l'écran.
        /// </summary>
        public void PlacerSous(Control controle)
        {
            Point bas = controle.PointToScreen(new Point(0, controle.Height + Px(4)));
            Rectangle zone = Screen.FromControl(controle).WorkingArea;
            // Clamping keeps the window inside the working area: it sits below the control when it
            // fits and is pushed up or left otherwise.
            int x = Math.Max(zone.Left, Math.Min(bas.X, zone.Right - Width));
            int y = Math.Max(zone.Top, Math.Min(bas.Y, zone.Bottom - Height));
            Location = new Point(x, y);
        }

        private int Px(int valeur)
        {
            return (int)Math.Round(valeur * _facteur);
        }

        private void Ajouter(Color couleur, int x, int y, int cote)
        {
            _cases.Add(new Case { Couleur = couleur, Zone = new Rectangle(x, y, cote, cote) });
        }

        internal static string EnCode(Color c)
        {
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        /// <summary>
        /// Ouvert aux codes sans le dièse, le web dit souvent "FF49DD" et les
        /// gens le recopient tel quel.
        /// </summary>
        internal static bool LireCode(string texte, out Color couleur)
        {
            couleur = Color.Empty;
            // TrimStart drops any leading '#', so "FF49DD" and "#FF49DD" both read. Exactly six
            // hex digits must remain, so "#F4D" is refused.
            texte = (texte ?? "").Trim().TrimStart('#');
            int valeur;
            if (texte.Length != 6 || !int.TryParse(texte,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out valeur))
            {
                return false;
            }

            couleur = Color.FromArgb(255, (valeur >> 16) & 0xff, (valeur >> 8) & 0xff, valeur & 0xff);
            return true;
        }

        /// <summary>
        /// Teinte (0 à 360, rouge vert bleu rouge) et clarté (0 noir, 0,5 la
        /// teinte pleine, 1 blanc) vers la couleur.
        /// </summary>
        internal static Color DepuisTeinte(double teinte, double clarte)
        {
            // HSL with full saturation: chroma C = 1 − |2L − 1|, the middle component from the
            // position inside the 60-degree sector, then the base L − C/2 added to all three
            // channels. Example: teinte 0, clarte 0.5 gives C 1, milieu 0 and base 0, which is
            // pure red (255, 0, 0).
            double saturation = 1 - Math.Abs((2 * clarte) - 1);
            double sextant = teinte / 60;
            double milieu = saturation * (1 - Math.Abs((sextant % 2) - 1));
            double base_ = clarte - (saturation / 2);

            double r = 0, g = 0, b = 0;
            if (sextant < 1) { r = saturation; g = milieu; }
            else if (sextant < 2) { r = milieu; g = saturation; }
            else if (sextant < 3) { g = saturation; b = milieu; }
            else if (sextant < 4) { g = milieu; b = saturation; }
            else if (sextant < 5) { r = milieu; b = saturation; }
            else { r = saturation; b = milieu; }

            // Borner keeps the rounded channels inside 0 to 255 before Color.FromArgb, which
            // throws outside that range.
            return Color.FromArgb(
                Pointeur.Coeur.Calculs.Borner((int)Math.Round((r + base_) * 255), 0, 255),
                Pointeur.Coeur.Calculs.Borner((int)Math.Round((g + base_) * 255), 0, 255),
                Pointeur.Coeur.Calculs.Borner((int)Math.Round((b + base_) * 255), 0, 255));
        }

        private void Choisir(Color couleur)
        {
            Choisie = couleur;
            // Setting OK before Close means that if OnDeactivate runs while closing, it sees the
            // choice and skips a second Close.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ValiderLeCode()
        {
            Color couleur;
            if (LireCode(_code.Text, out couleur))
            {
                Choisir(couleur);
            }
            else
            {
                // A rejected code tints the box pink and leaves the window open for another try.
                _code.BackColor = Color.FromArgb(255, 220, 220);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            using (Font police = Affichage.Polices.Creer(Px(13)))
            using (var encre = new SolidBrush(Violet))
            {
                g.DrawString("Charte Priraro", police, encre, Px(13), _yCharte);
                g.DrawString("Autres couleurs", police, encre, Px(13), _yNuancier);
            }

            foreach (var case_ in _cases)
            {
                using (var pinceau = new SolidBrush(case_.Couleur))
                {
                    g.FillRectangle(pinceau, case_.Zone);
                }

                using (var trait = new Pen(Color.FromArgb(60, 0, 0, 0)))
                {
                    g.DrawRectangle(trait, case_.Zone);
                }

                // The current colour gets a solid violet frame and a hovered swatch a
                // half-transparent one, both drawn Px(3) outside the swatch.
                bool courante = case_.Couleur.ToArgb() == Choisie.ToArgb();
                if (courante || case_ == _survolee)
                {
                    Rectangle cadre = case_.Zone;
                    cadre.Inflate(Px(3), Px(3));
                    using (var trait = new Pen(courante ? Violet : Color.FromArgb(150, Violet), Px(2)))
                    {
                        g.DrawRectangle(trait, cadre);
                    }
                }
            }

            using (var bord = new Pen(Violet, 1f))
            {
                // With no system border, this one-pixel outline marks the window edge.
                g.DrawRectangle(bord, 0, 0, Width - 1, Height - 1);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Case trouvee = _cases.Find(c => c.Zone.Contains(e.Location));
            // Repainting only when the hovered swatch changes avoids an Invalidate on every mouse
            // move.
            if (trouvee == _survolee)
            {
                return;
            }

            _survolee = trouvee;
            Cursor = trouvee == null ? Cursors.Default : Cursors.Hand;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Case trouvee = _cases.Find(c => c.Zone.Contains(e.Location));
            // Only the left button picks; a click between swatches does nothing.
            if (trouvee != null && e.Button == MouseButtons.Left)
            {
                Choisir(trouvee.Couleur);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // KeyPreview lets these keys arrive here even while the code box has focus.
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
            else if (e.KeyCode == Keys.Return)
            {
                // SuppressKeyPress stops the Enter from reaching the text box.
                e.SuppressKeyPress = true;
                ValiderLeCode();
            }
            base.OnKeyDown(e);
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            // Clicking outside dismisses the pop-up like a menu. After a pick, DialogResult is
            // already OK and the window is left alone.
            if (DialogResult != DialogResult.OK)
            {
                Close();
            }
        }

        /// <summary>
        /// A swatch: its colour and its hit rectangle in client pixels.
        /// </summary>
        private sealed class Case
        {
            public Rectangle Zone;
            public Color Couleur;
        }
    }
}
