using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Pointeur.Affichage;
using Pointeur.Coeur;
using Pointeur.Natif;

namespace Pointeur
{
    /// <summary>
    /// La barre d'outils : les six fonctions, les commandes du dessin, les réglages. Elle ne prend
    /// jamais le focus, se déplace à la souris et se replie en petite languette.
    /// </summary>
    internal sealed class BarreOutils : Form
    {
        private static readonly Color Violet = Color.FromArgb(90, 0, 160);
        private static readonly Color Lavande = Color.FromArgb(244, 238, 250);
        private static readonly Color Turquoise = Color.FromArgb(64, 240, 224);
        /// <summary>
        /// Thicknesses in pixels. Actualiser presses only the button equal to the slate's
        /// thickness, so any other value leaves none pressed.
        /// </summary>
        private static readonly int[] Epaisseurs = { 2, 5, 10, 20, 40 };

        private readonly Controleur _controleur;
        private readonly ToolTip _bulle = new ToolTip();
        private readonly Dictionary<Fonction, Button> _fonctions = new Dictionary<Fonction, Button>();
        private readonly Dictionary<OutilDessin, Button> _outils = new Dictionary<OutilDessin, Button>();
        private readonly List<Button> _couleurs = new List<Button>();
        private readonly List<Button> _perso = new List<Button>();
        private readonly Dictionary<int, Button> _epaisseurs = new Dictionary<int, Button>();
        private readonly Button _annuler, _corbeille;
        private readonly Panel _logo = new Panel { Location = new Point(38, 6), Size = new Size(44, 44) };
        private readonly Label _signature = new Label
        {
            Text = "formations.example", Location = new Point(2, 54), Size = new Size(116, 18),
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = Violet, Font = new Font("Segoe UI", 7f)
        };
        private readonly Timer _pulsation = new Timer { Interval = 120 };
        private readonly float _facteur;
        private Size _tailleDepliee;
        private Point _prise, _depart;
        private bool _glisse, _reduite;
        private int _battements;

        public BarreOutils(Controleur controleur)
        {
            _controleur = controleur;
            Text = "Priraro Halo";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            // Only the explicit Scale below resizes the bar, so it is never scaled twice.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Lavande;
            Font = new Font("Segoe UI", 9f);
            // The factor is taken from the monitor under the cursor at construction and never
            // changes afterwards.
            _facteur = (float)Ecrans.EchelleAu(Cursor.Position);

            _logo.Paint += (_, e) => LogoMoulin.Dessiner(e.Graphics, new RectangleF(0, 0, _logo.Width, _logo.Height));
            Controls.Add(_logo);
            Controls.Add(_signature);
            // The form, the logo and the signature all act as drag handles.
            foreach (Control prise in new Control[] { this, _logo, _signature }) Glisser(prise);

            string[] noms = { "Halo", "Clics", "Projecteur", "Loupe", "Touches", "Dessin" };
            for (int i = 0; i < noms.Length; i++)
            {
                // The cast relies on the Fonction order matching noms. Actualiser indexes its
                // arrays the same way.
                Fonction fonction = (Fonction)i;
                // Buttons are 76 wide every 80 px, starting at 128 for Halo; the last one, Dessin,
                // sits at 528.
                _fonctions[fonction] = Bouton(noms[i], 128 + i * 80, 8, 76, () => _controleur.Basculer(fonction));
            }
            _bulle.SetToolTip(Bouton("Réglages", 616, 8, 80, _controleur.OuvrirReglages), "Ouvrir les réglages");
            _bulle.SetToolTip(Bouton("–", 700, 8, 28, () => _controleur.Modifier(r => r.BarreReduite = true)), "Replier la barre");
            _bulle.SetToolTip(Bouton("×", 732, 8, 28, () => _controleur.Modifier(r => r.BarreVisible = false)),
                "Fermer la barre (menu de l'icône : Barre d'outils pour la rouvrir)");

            string[] outils = { "✎", "╱", "→", "▭", "◯", "⌫" };
            string[] nomsOutils = { "Crayon", "Ligne", "Flèche", "Rectangle", "Ellipse", "Gomme" };
            for (int i = 0; i < outils.Length; i++)
            {
                // The OutilDessin order must match outils and nomsOutils.
                OutilDessin outil = (OutilDessin)i;
                _outils[outil] = Bouton(outils[i], 128 + i * 30, 42, 28, () => { _controleur.Ardoise.Outil = outil; Actualiser(_controleur.Reglages); });
                _bulle.SetToolTip(_outils[outil], nomsOutils[i]);
            }
            int x = 312;
            foreach (Color couleur in GeometrieDessin.Palette)
            {
                Color choisie = couleur;
                _couleurs.Add(Bouton("", x, 42, 20, () => Peindre(choisie)));
                _couleurs[_couleurs.Count - 1].BackColor = couleur;
                x += 22;
            }
            for (int i = 0; i < Reglages.NombreCouleursPerso; i++)
            {
                // The for variable is shared by all iterations, so each lambda needs its own copy.
                int place = i;
                _perso.Add(Bouton("+", x, 42, 20, () => CouleurPerso(place)));
                x += 22;
            }
            x += 8;
            foreach (int epaisseur in Epaisseurs)
            {
                int choisie = epaisseur;
                _epaisseurs[epaisseur] = Bouton(epaisseur.ToString(), x, 42, 26, () => { _controleur.Ardoise.Epaisseur = choisie; Actualiser(_controleur.Reglages); });
                _bulle.SetToolTip(_epaisseurs[epaisseur], "Épaisseur " + epaisseur);
                x += 28;
            }
            x += 8;
            _annuler = Bouton("↶", x, 42, 28, () => _controleur.Ardoise.Annuler());
            _bulle.SetToolTip(_annuler, "Annuler le dernier trait");
            _corbeille = Bouton("⌧", x + 30, 42, 28, () => _controleur.Ardoise.ToutEffacer());
            _bulle.SetToolTip(_corbeille, "Tout effacer");

            // The undo button starts at x and the trash ends at x + 58; 66 leaves a margin. The
            // layout is in 96 DPI units until Scale.
            _tailleDepliee = new Size(x + 66, 80);
            ClientSize = _tailleDepliee;
            Scale(new SizeF(_facteur, _facteur));
            // Scale multiplied every size and position, so keep the scaled size for unfolding.
            _tailleDepliee = ClientSize;

            _pulsation.Tick += (_, __) =>
            {
                // Odd beats are turquoise and even beats lavender. The sixth beat stops it on
                // lavender: three flashes over about 720 ms.
                BackColor = ++_battements % 2 == 1 ? Turquoise : Lavande;
                if (_battements >= 6) _pulsation.Stop();
            };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // The bar stays out of Alt+Tab, and clicking it does not take focus from the
                // application being shown.
                p.ExStyle |= Win.WS_EX_TOOLWINDOW | Win.WS_EX_NOACTIVATE | Win.WS_EX_TOPMOST;
                return p;
            }
        }

        protected override bool ShowWithoutActivation => true;

        /// <summary>Remet la barre au diapason des réglages et de l'ardoise.</summary>
        public void Actualiser(Reglages reglages)
        {
            _reduite = reglages.BarreReduite;
            // Folded, every control is hidden first. The logo is then shown alone as the tab.
            foreach (Control c in Controls) c.Visible = !_reduite && (c != _signature || reglages.BarreSignature);
            _logo.Visible = true;
            // After Scale, positions are in pixels, so they are converted with Px.
            _logo.Location = _reduite ? new Point(Px(6), Px(6)) : new Point(Px(38), Px(6));
            ClientSize = _reduite ? new Size(Px(56), Px(56)) : _tailleDepliee;

            Rectangle ecran = Screen.PrimaryScreen.WorkingArea;
            // A bar never moved is centred at the top of the primary screen's working area.
            Location = reglages.BarrePlacee ? new Point(reglages.BarreX, reglages.BarreY)
                : new Point(ecran.Left + (ecran.Width - Width) / 2, ecran.Top);

            var etats = new[] { reglages.HaloActif, reglages.ClicsActifs, reglages.ProjecteurActif,
                reglages.LoupeActive, reglages.TouchesActives, reglages.DessinActif };
            var raccourcis = new[] {
                Tuple.Create(reglages.HaloRaccourci, reglages.HaloRaccourciActif, "Cercle autour de la souris"),
                Tuple.Create(reglages.ClicsRaccourci, reglages.ClicsRaccourciActif, "Clics en couleur"),
                Tuple.Create(reglages.ProjecteurRaccourci, reglages.ProjecteurRaccourciActif, "Projecteur"),
                Tuple.Create(reglages.LoupeRaccourci, reglages.LoupeRaccourciActif, "Loupe"),
                Tuple.Create(reglages.TouchesRaccourci, reglages.TouchesRaccourciActif, "Touches tapées"),
                Tuple.Create(reglages.DessinRaccourci, reglages.DessinRaccourciActif, "Dessin à l'écran (ou souris)") };
            foreach (var paire in _fonctions)
            {
                // Indexed by enum value, in the same order as etats and raccourcis.
                var r = raccourcis[(int)paire.Key];
                Enfoncer(paire.Value, etats[(int)paire.Key]);
                // The shortcut appears only when it is enabled and not empty.
                _bulle.SetToolTip(paire.Value, r.Item3 + (r.Item2 && !r.Item1.EstVide ? " (" + r.Item1 + ")" : ""));
            }

            Ardoise ardoise = _controleur.Ardoise;
            foreach (var paire in _outils) Enfoncer(paire.Value, paire.Key == ardoise.Outil);
            foreach (var paire in _epaisseurs) Enfoncer(paire.Value, paire.Key == ardoise.Epaisseur);
            foreach (Button bouton in _couleurs)
                bouton.FlatAppearance.BorderColor = bouton.BackColor.ToArgb() == ardoise.Couleur.ToArgb() ? Violet : Color.Silver;
            for (int i = 0; i < _perso.Count; i++)
            {
                Color couleur = reglages.DessinCouleursPerso[i];
                // An empty colour marks a free slot, shown white with "+".
                _perso[i].BackColor = couleur.IsEmpty ? Color.White : couleur;
                _perso[i].Text = couleur.IsEmpty ? "+" : "";
                _perso[i].FlatAppearance.BorderColor = !couleur.IsEmpty && couleur.ToArgb() == ardoise.Couleur.ToArgb() ? Violet : Color.Silver;
                _bulle.SetToolTip(_perso[i], couleur.IsEmpty ? "Ajouter une couleur à vous" : "Votre couleur " + Couleurs.Ecrire(couleur));
            }
            _annuler.Enabled = _corbeille.Enabled = ardoise.ADesTraces;

            // Show or Hide only when the state differs.
            if (reglages.BarreVisible && !Visible) Show();
            else if (!reglages.BarreVisible && Visible) Hide();
        }

        /// <summary>Un court clignotement, pour qu'on voie où elle est.</summary>
        public void Pulser()
        {
            _battements = 0;
            _pulsation.Start();
        }

        public void PasserDevant()
        {
            if (Visible)
                Win.SetWindowPos(Handle, Win.HWND_TOPMOST, 0, 0, 0, 0, Win.SWP_NOSIZE | Win.SWP_NOMOVE | Win.SWP_NOACTIVATE);
        }

        private void Peindre(Color couleur)
        {
            _controleur.Ardoise.Couleur = couleur;
            Actualiser(_controleur.Reglages);
        }

        /// <summary>Une place libre ouvre le sélecteur ; la couleur choisie reste dans les réglages.</summary>
        private void CouleurPerso(int place)
        {
            Color couleur = _controleur.Reglages.DessinCouleursPerso[place];
            // A filled slot just selects its colour. Cancelling the picker leaves the slot empty
            // and the colour unchanged.
            if (couleur.IsEmpty)
            {
                using (var choix = new SelecteurCouleur(_controleur.Ardoise.Couleur, _facteur))
                {
                    choix.PlacerSous(_perso[place]);
                    if (choix.ShowDialog(this) != DialogResult.OK) return;
                    couleur = choix.Choisie;
                }
                _controleur.Modifier(r => r.DessinCouleursPerso[place] = couleur);
            }
            Peindre(couleur);
        }

        private Button Bouton(string texte, int x, int y, int largeur, Action action)
        {
            var bouton = new Button
            {
                Text = texte, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Violet,
                Location = new Point(x, y), Size = new Size(largeur, 28), TabStop = false,
                Padding = Padding.Empty
            };
            bouton.FlatAppearance.BorderColor = Color.Silver;
            bouton.Click += (_, __) => action();
            Controls.Add(bouton);
            return bouton;
        }

        private static void Enfoncer(Button bouton, bool enfonce)
        {
            bouton.BackColor = enfonce ? Violet : Color.White;
            bouton.ForeColor = enfonce ? Color.White : Violet;
        }

        /// <summary>Tirer la barre la déplace ; lâchée, elle garde sa place. Un simple clic sur la languette la déplie.</summary>
        private void Glisser(Control prise)
        {
            prise.MouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                _glisse = false;
                _prise = Cursor.Position;
                _depart = Location;
            };
            prise.MouseMove += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                Point ici = Cursor.Position;
                // The drag starts only after 4 px of movement (|dx| + |dy|). A plain click on the
                // tab therefore unfolds it instead of moving it.
                if (!_glisse && Math.Abs(ici.X - _prise.X) + Math.Abs(ici.Y - _prise.Y) < 4) return;
                _glisse = true;
                // Screen coordinates are used because the form moves under the mouse, which makes
                // e.Location shift.
                Location = new Point(_depart.X + ici.X - _prise.X, _depart.Y + ici.Y - _prise.Y);
            };
            prise.MouseUp += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                if (_glisse)
                {
                    Point place = Location;
                    _controleur.Modifier(r => { r.BarrePlacee = true; r.BarreX = place.X; r.BarreY = place.Y; });
                }
                else if (_reduite) _controleur.Modifier(r => r.BarreReduite = false);
                _glisse = false;
            };
        }

        /// <summary>
        /// Example: factor 1.5 turns 38 into 57.
        /// </summary>
        private int Px(int valeur) => (int)Math.Round(valeur * _facteur);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _pulsation.Dispose();
                _bulle.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
