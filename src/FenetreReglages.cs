/*
 * Builds a settings window that edits the controller's shared settings live, with no save button.
 * A column of tab buttons picks a page, and Montrer rebuilds that page from scratch inside one
 * content panel. Each helper adds its controls at a running vertical position and then moves it
 * down. Every control writes back through Changer, which hands a lambda to the controller's
 * Modifier. Sizes are written at 100 % and multiplied afterwards by a scale factor read once at
 * construction. A text snapshot taken on deactivation lets the page be rebuilt only when the
 * settings changed elsewhere in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Pointeur.Affichage;
using Pointeur.Coeur;
using Pointeur.Natif;
using Pointeur.Stockage;

namespace Pointeur
{
    /// <summary>Fenêtre de réglages : personnaliser les effets sans modifier le programme.</summary>
    internal sealed class FenetreReglages : Form
    {
        public FenetreReglages(Controleur controleur)
        {
            _controleur = controleur;
            Text = "Réglages d'Priraro Halo";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5f);

            // Automatic scaling is switched off because scaling is done by hand. The factor comes
            // from the screen under the mouse when the window is built, and every size below is an
            // unscaled pixel value.
            AutoScaleMode = AutoScaleMode.None;
            _facteur = (float)Ecrans.EchelleAu(Cursor.Position);
            // The pieces fit this size: the 64 px header plus the 456 px menu make 520 in height,
            // and the content panel starts at x 170 with a width of 470, which ends at 640.
            ClientSize = new Size(640, 520);
            BackColor = Color.White;

            var entete = new Panel { Location = Point.Empty, Size = new Size(640, 64), BackColor = Violet };
            entete.Paint += DessinerEntete;
            var menu = new Panel { Location = new Point(0, 64), Size = new Size(160, 456), BackColor = Lavande };
            // Tabs are stacked 40 px apart from y 10, so the eighth tab ends at 10 + 7 × 40 + 34 =
            // 324, inside the 456 px menu.
            for (var i = 0; i < Pages.Length; i++)
            {
                // The page is copied into a local for each pass so that each Click lambda captures
                // its own page name.
                var page = Pages[i];
                var onglet = new Button
                {
                    Text = page, Tag = page, FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Location = new Point(8, 10 + i * 40), Size = new Size(144, 34),
                    Padding = new Padding(8, 0, 0, 0)
                };
                onglet.FlatAppearance.BorderSize = 0;
                onglet.Click += (_, __) => Montrer(page);
                _onglets.Add(onglet);
                menu.Controls.Add(onglet);
            }

            Controls.Add(entete); Controls.Add(menu); Controls.Add(_contenu);
            // This scales the form and the children present at this point exactly once. Page
            // controls are created later, so Montrer scales them separately.
            Scale(new SizeF(_facteur, _facteur));
            // À chaque activation : la page qu'on venait de regarder, pas toujours la première,
            // refaite seulement si les réglages ont changé ailleurs (icône, barre, rechargement) entre-temps.
            Deactivate += (_, __) => _affiches = Affiches();
            Activated += (_, __) => { if (Affiches() != _affiches) Montrer(_page); };
            // Shortcuts are turned back on at close, in case the window closes while a shortcut
            // field still holds them suspended.
            FormClosed += (_, __) => _controleur.SuspendreRaccourcis(false);
        }

        /// <summary>
        /// Rebuilds one page: it highlights the matching tab, clears the panel, recomposes the
        /// page, adds the reset button, then scales only the new controls. Layout is suspended so
        /// the panel is laid out once at the end.
        /// </summary>
        internal void Montrer(string page)
        {
            _page = page;
            foreach (var o in _onglets)
            {
                var actif = (string)o.Tag == page;
                o.BackColor = actif ? Violet : Lavande;
                o.ForeColor = actif ? Color.White : Violet;
            }
            // Global shortcuts are resumed before the page's controls are destroyed, so a
            // suspension started by a shortcut field's Enter cannot outlive the page.
            _controleur.SuspendreRaccourcis(false);
            _contenu.SuspendLayout();
            while (_contenu.Controls.Count > 0) _contenu.Controls[0].Dispose();
            // The vertical cursor restarts at a 6 px top margin for each page.
            _y = 6;
            Composer(page);
            // The reset button is placed at a fixed height near the bottom, not at _y, so it sits
            // in the same place on every page.
            BoutonParDefaut(page);
            // Only the controls just created are scaled here, because the form-level Scale in the
            // constructor ran before they existed.
            foreach (Control c in _contenu.Controls) c.Scale(new SizeF(_facteur, _facteur));
            _contenu.ResumeLayout();
        }

        /// <summary>
        /// Every position is a fraction of the header height, so the drawing follows the scaled
        /// panel. For example, at height 64 the white square starts at (12.8, 8.96) with sides of
        /// 46.08. The logo is then drawn 4.48 px inside it on every side.
        /// </summary>
        private static void DessinerEntete(object expediteur, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            float hauteur = ((Control)expediteur).Height;
            var cadre = new RectangleF(hauteur * 0.2f, hauteur * 0.14f, hauteur * 0.72f, hauteur * 0.72f);
            g.FillRectangle(Brushes.White, cadre);
            cadre.Inflate(-hauteur * 0.07f, -hauteur * 0.07f);
            LogoMoulin.Dessiner(g, cadre);
            using (var titre = Polices.Creer(hauteur * 0.42f))
            using (var sousTitre = Polices.Creer(hauteur * 0.2f))
            using (var pinceau = new SolidBrush(Turquoise))
            {
                g.DrawString("Priraro Halo", titre, Brushes.White, hauteur * 1.1f, hauteur * 0.1f);
                g.DrawString("Priraro Formations", sousTitre, pinceau, hauteur * 1.15f, hauteur * 0.62f);
            }
        }

        /// <summary>
        /// Fills the content panel for one page name in display order; each helper appends at _y
        /// and advances it. Any name not matched by a case, including the last entry of Pages,
        /// falls to the general page.
        /// </summary>
        private void Composer(string page)
        {
            // Every control gets its starting value from this one read of the settings; later
            // writes go through Changer, not through this reference.
            var reglages = _controleur.Reglages;
            switch (page)
            {
                case "Halo":
                    Case("Afficher le cercle autour de la souris", reglages.HaloActif, (r, v) => r.HaloActif = v);
                    Couleur("Couleur", reglages.HaloCouleur, (r, v) => r.HaloCouleur = v);
                    Curseur("Taille", 10, 400, reglages.HaloTaille, "", (r, v) => r.HaloTaille = v);
                    Curseur("Épaisseur du trait (au maximum : un disque)", 1, 200, reglages.HaloEpaisseur, "", (r, v) => r.HaloEpaisseur = v);
                    Curseur("Opacité", 5, 100, reglages.HaloOpacite, " %", (r, v) => r.HaloOpacite = v);
                    break;
                case "Clics":
                    Case("Montrer les clics en couleur", reglages.ClicsActifs, (r, v) => r.ClicsActifs = v);
                    Couleur("Clic gauche", reglages.ClicGauche, (r, v) => r.ClicGauche = v);
                    Couleur("Clic droit", reglages.ClicDroit, (r, v) => r.ClicDroit = v);
                    Couleur("Clic molette", reglages.ClicMolette, (r, v) => r.ClicMolette = v);
                    Curseur("Taille", 10, 400, reglages.ClicTaille, "", (r, v) => r.ClicTaille = v);
                    Curseur("Durée après le clic", 0, 2000, reglages.ClicDuree, " ms", (r, v) => r.ClicDuree = v);
                    Curseur("Opacité", 5, 100, reglages.ClicOpacite, " %", (r, v) => r.ClicOpacite = v);
                    break;
                case "Projecteur":
                    Case("Assombrir l'écran sauf autour de la souris", reglages.ProjecteurActif, (r, v) => r.ProjecteurActif = v);
                    Curseur("Taille du cercle éclairé", 50, 1500, reglages.ProjecteurTaille, "", (r, v) => r.ProjecteurTaille = v);
                    Curseur("Assombrissement", 0, 95, reglages.ProjecteurAssombrissement, " %", (r, v) => r.ProjecteurAssombrissement = v);
                    Curseur("Bord fondu (0 = bord net)", 0, 300, reglages.ProjecteurFondu, "", (r, v) => r.ProjecteurFondu = v);
                    break;
                case "Loupe":
                    Case("Afficher la loupe autour de la souris", reglages.LoupeActive, (r, v) => r.LoupeActive = v);
                    Curseur("Zoom", 110, 800, reglages.LoupeZoom, " %", (r, v) => r.LoupeZoom = v);
                    Curseur("Taille de la bulle", 100, 800, reglages.LoupeTaille, "", (r, v) => r.LoupeTaille = v);
                    Case("Bulle à côté de la souris (décoché : centrée dessus)", reglages.LoupeACote, (r, v) => r.LoupeACote = v);
                    Case("Image adoucie (décoché : pixels nets)", reglages.LoupeLissage, (r, v) => r.LoupeLissage = v);
                    Case("Repère en croix au centre", reglages.LoupeRepere, (r, v) => r.LoupeRepere = v);
                    Couleur("Couleur du bord", reglages.LoupeCouleur, (r, v) => r.LoupeCouleur = v);
                    break;
                case "Touches":
                    Case("Afficher les touches tapées", reglages.TouchesActives, (r, v) => r.TouchesActives = v);
                    // The option index and the enum value are converted into each other by plain
                    // casts, so the option order must match the enum's numeric order.
                    Choix("Afficher", new[] { "Les raccourcis seulement", "Les touches maintenues aussi", "Tout le texte tapé" },
                        (int)reglages.TouchesMode, (r, v) => r.TouchesMode = (ModeTouches)v);
                    Choix("Noms des touches", new[] { "Français (Entrée, Échap, Maj)", "Anglais (Enter, Esc, Shift)" },
                        (int)reglages.TouchesLangue, (r, v) => r.TouchesLangue = (LangueTouches)v);
                    Choix("Position", new[] { "En bas à gauche", "En bas au centre", "En bas à droite", "En haut à gauche", "En haut au centre", "En haut à droite" },
                        Math.Max(0, Array.IndexOf(Reglages.PositionsTouches, reglages.TouchesPosition)),
                        (r, v) => r.TouchesPosition = Reglages.PositionsTouches[v]);
                    Curseur("Taille du texte", 10, 120, reglages.TouchesTaille, "", (r, v) => r.TouchesTaille = v);
                    // A stored duration above 6000 is shown at the slider's maximum. The stored
                    // value is only overwritten once the user moves the slider.
                    Curseur("Durée d'affichage", 300, 6000, Math.Min(6000, reglages.TouchesDuree), " ms", (r, v) => r.TouchesDuree = v);
                    Couleur("Couleur du fond", reglages.TouchesFond, (r, v) => r.TouchesFond = v);
                    Couleur("Couleur du texte", reglages.TouchesTexte, (r, v) => r.TouchesTexte = v);
                    // This pulls the note 4 px closer to the controls above it.
                    _y -= 4;
                    Note("Toujours éteint au démarrage. Rien n'est affiché ni gardé dans un champ de mot de passe. Dans un terminal, un bureau à distance ou une machine virtuelle, seuls les raccourcis sont affichés : évitez d'y taper un mot de passe touches allumées.");
                    break;
                case "Dessin":
                    Couleur("Couleur de départ", reglages.DessinCouleur, (r, v) => r.DessinCouleur = v);
                    Curseur("Épaisseur de départ", 1, 40, reglages.DessinEpaisseur, "", (r, v) => r.DessinEpaisseur = v);
                    Case("Un dessin suit sa fenêtre quand on la déplace", reglages.DessinSuitFenetre, (r, v) => r.DessinSuitFenetre = v);
                    Note("Tout se commande dans la barre d'outils : dessin ou souris, outil, gomme, couleur, épaisseur, annuler, corbeille. En position souris, les tracés restent à l'écran pendant que vous travaillez.");
                    break;
                case "Raccourcis":
                    ChampRaccourci("Cercle", reglages.HaloRaccourci, reglages.HaloRaccourciActif,
                        (r, v) => r.HaloRaccourci = v, (r, v) => r.HaloRaccourciActif = v);
                    ChampRaccourci("Clics", reglages.ClicsRaccourci, reglages.ClicsRaccourciActif,
                        (r, v) => r.ClicsRaccourci = v, (r, v) => r.ClicsRaccourciActif = v);
                    ChampRaccourci("Projecteur", reglages.ProjecteurRaccourci, reglages.ProjecteurRaccourciActif,
                        (r, v) => r.ProjecteurRaccourci = v, (r, v) => r.ProjecteurRaccourciActif = v);
                    ChampRaccourci("Loupe", reglages.LoupeRaccourci, reglages.LoupeRaccourciActif,
                        (r, v) => r.LoupeRaccourci = v, (r, v) => r.LoupeRaccourciActif = v);
                    ChampRaccourci("Touches tapées", reglages.TouchesRaccourci, reglages.TouchesRaccourciActif,
                        (r, v) => r.TouchesRaccourci = v, (r, v) => r.TouchesRaccourciActif = v);
                    ChampRaccourci("Dessin", reglages.DessinRaccourci, reglages.DessinRaccourciActif,
                        (r, v) => r.DessinRaccourci = v, (r, v) => r.DessinRaccourciActif = v);
                    Note("Les raccourcis sont éteints au départ : cochez ceux que vous voulez. Pour en changer un, cliquez dans sa case et tapez la combinaison (avec Ctrl ou Alt, ou une touche F1 à F12).");
                    break;
                default:
                    Case("Afficher la barre d'outils", reglages.BarreVisible, (r, v) => r.BarreVisible = v);
                    Case("Afficher « formations.example » sur la barre d'outils", reglages.BarreSignature, (r, v) => r.BarreSignature = v);
                    // This checkbox is built by hand because it reads and writes the Windows
                    // startup state directly, not the settings object.
                    var demarrage = new CheckBox
                    {
                        Text = "Démarrer Priraro Halo avec Windows", Checked = DemarrageWindows.EstActif(),
                        Location = new Point(16, _y), AutoSize = true
                    };
                    demarrage.CheckedChanged += (_, __) => DemarrageWindows.Definir(demarrage.Checked);
                    // Without a settings location the checkbox is greyed out; the same condition
                    // hides the install buttons and the path in the note.
                    demarrage.Enabled = _controleur.EmplacementReglages != null;
                    _contenu.Controls.Add(demarrage);
                    _y += 40;
                    Note("Priraro Halo " + VersionLisible() + ". Aucune connexion à Internet, aucune donnée envoyée. Il n'écrit que vos réglages"
                        + (_controleur.EmplacementReglages == null ? "" : " (" + _controleur.EmplacementReglages + ")")
                        + " et, si vous l'installez, le programme, son raccourci et sa ligne dans les applications de Windows.");
                    Signature();
                    BoutonsInstallation();
                    break;
            }
        }

        /// <summary>
        /// A throwaway Reglages instance is used as a probe: if RemettreParDefaut reports false for
        /// this page name, no reset button is added.
        /// </summary>
        private void BoutonParDefaut(string page)
        {
            if (!new Reglages().RemettreParDefaut(page)) return;
            var bouton = new Button
            {
                Text = "Remettre cette page par défaut", Name = "par-defaut",
                FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Violet,
                Location = new Point(16, 418), Size = new Size(230, 28)
            };
            bouton.FlatAppearance.BorderColor = Violet;
            bouton.Click += (_, __) =>
            {
                if (MessageBox.Show(this, "Remettre les réglages de la page « " + page + " » comme à l'installation ?",
                    "Priraro Halo", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                    != DialogResult.Yes) return;
                // The reset runs through BeginInvoke, after this Click handler returns, because
                // the rebuild disposes the very button being clicked.
                BeginInvoke(new Action(() => RemettreParDefaut(page)));
            };
            _contenu.Controls.Add(bouton);
        }

        /// <summary>
        /// Applies the page's default values to the live settings through the controller, then
        /// rebuilds the page so every control shows them.
        /// </summary>
        internal void RemettreParDefaut(string page)
        {
            Changer(r => r.RemettreParDefaut(page));
            Montrer(page);
        }

        /// <summary>
        /// Single point where the controls write: each change is a lambda that the controller
        /// applies to its settings.
        /// </summary>
        private void Changer(Action<Reglages> changement) { _controleur.Modifier(changement); }

        /// <summary>Ce que montrent les pages : les réglages et le démarrage avec Windows.</summary>
        private string Affiches() { return _controleur.Reglages.EnTexte() + DemarrageWindows.EstActif(); }

        /// <summary>
        /// Places a label 4 px below _y so its text lines up with the control beside it. It does
        /// not advance _y; the calling helper does.
        /// </summary>
        private Label Libelle(string texte)
        {
            var libelle = new Label
            {
                Text = texte, Location = new Point(16, _y + 4), Size = new Size(190, 24),
                ForeColor = Color.FromArgb(40, 0, 70)
            };
            _contenu.Controls.Add(libelle);
            return libelle;
        }

        /// <summary>
        /// A checkbox on its own row; every tick or untick writes the new state straight away.
        /// </summary>
        private void Case(string texte, bool valeur, Action<Reglages, bool> ecrire)
        {
            var coche = new CheckBox
            {
                Text = texte, Checked = valeur, Location = new Point(16, _y), AutoSize = true
            };
            coche.CheckedChanged += (_, __) => Changer(r => ecrire(r, coche.Checked));
            _contenu.Controls.Add(coche);
            _y += 40;
        }

        /// <summary>
        /// The starting index is set before the handler is attached, so showing the page writes
        /// nothing. An index outside the options would throw.
        /// </summary>
        private void Choix(string texte, string[] options, int valeur, Action<Reglages, int> ecrire)
        {
            Libelle(texte);
            var liste = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(210, _y), Size = new Size(240, 28)
            };
            liste.Items.AddRange(options);
            liste.SelectedIndex = valeur;
            liste.SelectedIndexChanged += (_, __) => Changer(r => ecrire(r, liste.SelectedIndex));
            _contenu.Controls.Add(liste);
            _y += 40;
        }

        /// <summary>
        /// The slider value is clamped into [mini, maxi], and LargeChange is one tenth of the range
        /// but at least 1. For example, 10 to 400 gives 39, and 0 to 95 gives 9. The value label
        /// follows each change immediately.
        /// </summary>
        private void Curseur(string texte, int mini, int maxi, int valeur, string unite, Action<Reglages, int> ecrire)
        {
            Libelle(texte);
            var curseur = new TrackBar
            {
                Minimum = mini, Maximum = maxi, Value = Calculs.Borner(valeur, mini, maxi), TickStyle = TickStyle.None,
                Location = new Point(204, _y), Size = new Size(190, 30), AutoSize = false,
                SmallChange = 1, LargeChange = Math.Max(1, (maxi - mini) / 10)
            };
            var affichage = new Label
            {
                Text = curseur.Value + unite,
                Location = new Point(398, _y + 4), Size = new Size(64, 24)
            };
            // A 30 ms timer spaces out writes during a drag. The first change starts it, and when
            // it fires it stops and writes the value the slider has at that moment. So a drag
            // gives at most one write every 30 ms rather than one per step.
            var cadence = new Timer { Interval = 30 };
            // The slider is read when the timer fires, not when it starts, so the last position
            // reached is always the one written.
            cadence.Tick += (_, __) => { cadence.Stop(); Changer(r => ecrire(r, curseur.Value)); };
            curseur.ValueChanged += (_, __) =>
            {
                affichage.Text = curseur.Value + unite;
                if (!cadence.Enabled) cadence.Start();
            };
            // The timer lives exactly as long as its slider; rebuilding the page disposes both.
            curseur.Disposed += (_, __) => cadence.Dispose();
            _contenu.Controls.Add(curseur);
            _contenu.Controls.Add(affichage);
            _y += 40;
        }

        /// <summary>
        /// A flat button painted with the current colour opens a colour picker at the window's
        /// scale, placed under the button. Cancelling changes nothing.
        /// </summary>
        private void Couleur(string texte, Color valeur, Action<Reglages, Color> ecrire)
        {
            Libelle(texte);
            var bouton = new Button
            {
                BackColor = valeur, FlatStyle = FlatStyle.Flat,
                Location = new Point(210, _y), Size = new Size(64, 26)
            };
            bouton.FlatAppearance.BorderColor = Color.Silver;
            _bulle.SetToolTip(bouton, "Choisir une couleur");
            bouton.Click += (_, __) =>
            {
                using (var choix = new SelecteurCouleur(bouton.BackColor, _facteur))
                {
                    choix.PlacerSous(bouton);
                    if (choix.ShowDialog(this) != DialogResult.OK) return;
                    var couleur = choix.Choisie;
                    Changer(r => ecrire(r, couleur));
                    // Instead of recolouring this button, the whole page is rebuilt, so the new
                    // colour is read back from the settings.
                    Montrer(_page);
                }
            };
            _contenu.Controls.Add(bouton);
            _y += 40;
        }

        /// <summary>
        /// One row per effect: a checkbox switches the shortcut on and enables the field, and a
        /// read-only field captures a new key combination.
        /// </summary>
        private void ChampRaccourci(string texte, Raccourci valeur, bool actif,
            Action<Reglages, Raccourci> ecrire, Action<Reglages, bool> ecrireActif)
        {
            var coche = new CheckBox
            {
                Text = texte, Checked = actif, Location = new Point(16, _y + 2), Size = new Size(185, 24)
            };
            var champ = new TextBox
            {
                ReadOnly = true, BackColor = Color.White, Text = valeur.EstVide ? "aucun" : valeur.ToString(),
                Location = new Point(210, _y), Size = new Size(200, 26), Enabled = actif, Cursor = Cursors.Hand
            };
            _bulle.SetToolTip(champ, "Cliquez ici, puis tapez la nouvelle combinaison");
            coche.CheckedChanged += (_, __) =>
            {
                champ.Enabled = coche.Checked;
                Changer(r => ecrireActif(r, coche.Checked));
            };
            var avant = champ.Text;
            champ.Enter += (_, __) =>
            {
                // While the field has focus, global shortcuts are suspended so that typing an
                // existing combination does not fire it. The previous text is saved and a prompt
                // is shown.
                _controleur.SuspendreRaccourcis(true);
                avant = champ.Text; champ.Text = "Tapez la combinaison…"; champ.BackColor = Lavande;
            };
            champ.Leave += (_, __) =>
            {
                _controleur.SuspendreRaccourcis(false);
                // If focus leaves before any combination was accepted, the prompt is replaced by
                // the text saved on entry.
                if (champ.Text == "Tapez la combinaison…") champ.Text = avant;
                champ.BackColor = Color.White;
            };
            champ.KeyDown += (expediteur, e) =>
            {
                // The key press is suppressed so the typed character never reaches the field; only
                // the code below writes its text.
                e.SuppressKeyPress = true;
                Raccourci nouveau;
                // Delete with no modifier clears the shortcut, which then shows as "aucun".
                if (e.KeyCode == Keys.Delete && e.Modifiers == Keys.None)
                {
                    nouveau = new Raccourci();
                }
                else if (!Raccourci.Lire((e.Control ? "Ctrl+" : "") + (e.Alt ? "Alt+" : "")
                    + (e.Shift ? "Maj+" : "") + NomTouche(e.KeyCode), out nouveau)) return;
                champ.Text = nouveau.EstVide ? "aucun" : nouveau.ToString();
                // The accepted text becomes the new value to restore, so leaving the field keeps
                // it.
                avant = champ.Text;
                Changer(r => ecrire(r, nouveau));
            };
            _contenu.Controls.Add(coche);
            _contenu.Controls.Add(champ);
            _y += 40;
        }

        /// <summary>Nom du raccourci pour la touche tapée (les modificateurs sont réunis à part).</summary>
        private static string NomTouche(Keys touche)
        {
            // Letters use the enum name itself, for example Keys.K gives "K".
            if (touche >= Keys.A && touche <= Keys.Z) return touche.ToString();
            // Digit keys are counted from D0, so Keys.D7 gives 7.
            if (touche >= Keys.D0 && touche <= Keys.D9) return (touche - Keys.D0).ToString();
            // Function keys are counted from F1, so Keys.F5 gives F1 + 4 − F1 + 1 = 5, which
            // becomes "F5".
            if (touche >= Keys.F1 && touche <= Keys.F24) return "F" + (touche - Keys.F1 + 1);
            // Every other key gives an empty name, leaving only the modifiers in the built text.
            return "";
        }

        /// <summary>
        /// Adds the install and uninstall buttons, but only when the controller has a settings
        /// location.
        /// </summary>
        private void BoutonsInstallation()
        {
            if (_controleur.EmplacementReglages == null) return;
            var estInstalle = Installation.EstInstalle();
            // estLui means the running executable is itself the installed copy; in that case no
            // install button is offered.
            var estLui = Installation.EstLeProgrammeInstalle(Application.ExecutablePath);
            // Only the part of ProductVersion before '+' is used to compare with the installed
            // version.
            var version = Application.ProductVersion.Split('+')[0];
            var x = 16;
            if (!estLui)
            {
                // The label depends on the state: install when nothing is installed, reinstall
                // when the installed version equals this one, and update otherwise.
                var libelle = !estInstalle ? "Installer Priraro Halo sur ce PC"
                    : Installation.VersionInstallee() == version ? "Réinstaller cette version"
                    : "Mettre à jour la version installée";
                var bouton = BoutonViolet(libelle, ref x);
                _bulle.SetToolTip(bouton, "Copie le programme dans votre dossier d'applications, ajoute un raccourci au menu Démarrer\net une ligne dans les applications installées. Aucun droit administrateur.");
                bouton.Click += (_, __) =>
                {
                    var probleme = Installation.Installer(Application.ExecutablePath, version);
                    MessageBox.Show(this, probleme == null
                        ? "Priraro Halo est installé. Vous le trouverez dans le menu Démarrer.\n\nLa prochaine fois, lancez-le depuis le menu Démarrer."
                        : "L'installation n'a pas pu se terminer : " + probleme, "Priraro Halo");
                    // The page is rebuilt after installing so the buttons and their labels match
                    // the new state.
                    Montrer(_page);
                };
            }
            if (estInstalle)
            {
                var desinstaller = BoutonViolet("Désinstaller", ref x);
                desinstaller.Click += (_, __) =>
                {
                    if (MessageBox.Show(this,
                        "Désinstaller Priraro Halo de ce PC ?\n\nLe programme, son raccourci et vos réglages seront supprimés, puis il se fermera.",
                        "Priraro Halo", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                        != DialogResult.OK) return;
                    // Le fichier des réglages va disparaître avec son dossier : ne plus l'écrire.
                    _controleur.GelerLesReglages(true);
                    // Freezing comes first so nothing rewrites the settings file while its folder
                    // is deleted. Desinstaller receives that folder and whether the running
                    // program is the installed copy.
                    var probleme = Installation.Desinstaller(System.IO.Path.GetDirectoryName(_controleur.EmplacementReglages), estLui);
                    // On failure the settings stay in place, so writing them is allowed again.
                    if (probleme != null) _controleur.GelerLesReglages(false);
                    MessageBox.Show(this, probleme == null
                        ? "Priraro Halo est désinstallé." + (Installation.NettoyageProgramme() ? " Son dossier sera supprimé à la prochaine ouverture de session." : "")
                        : "La désinstallation n'a pas pu se terminer : " + probleme, "Priraro Halo");
                    // After a successful uninstall the program quits without saving, so the
                    // deleted settings are not recreated.
                    if (probleme == null) _controleur.QuitterSansEnregistrer();
                };
            }
            _y += 44;
        }

        /// <summary>
        /// Labels longer than 14 characters get a 250 px button, others 120 px, so "Désinstaller"
        /// (12) gets 120. x advances by the width plus 10. This width is still unscaled because
        /// scaling happens later in Montrer.
        /// </summary>
        private Button BoutonViolet(string texte, ref int x)
        {
            var bouton = new Button
            {
                Text = texte, FlatStyle = FlatStyle.Flat, BackColor = Violet, ForeColor = Color.White,
                Location = new Point(x, _y), Size = new Size(texte.Length > 14 ? 250 : 120, 32)
            };
            bouton.FlatAppearance.BorderSize = 0;
            _contenu.Controls.Add(bouton);
            x += bouton.Width + 10;
            return bouton;
        }

        /// <summary>
        /// The version is split on '+'. If the suffix has at least 7 characters, its first 7 are
        /// added in parentheses. For example, "1.2.0+0123456789" gives "1.2.0 (fabrication
        /// 0123456)", and "1.2.0" alone stays unchanged.
        /// </summary>
        private static string VersionLisible()
        {
            var morceaux = Application.ProductVersion.Split('+');
            return morceaux.Length < 2 || morceaux[1].Length < 7
                ? morceaux[0] : morceaux[0] + " (fabrication " + morceaux[1].Substring(0, 7) + ")";
        }

        private void Signature()
        {
            // The logo and the text are drawn in this panel's Paint handler from its current
            // height, so they follow the manual scaling.
            var signature = new Panel { Location = new Point(16, _y + 6), Size = new Size(440, 44) };
            signature.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                var taille = signature.Height;
                // The logo fills a square whose side is the panel height. The text starts at 1.25
                // times that height with a font one third of it, which is 55 and about 14.5 at a
                // height of 44.
                LogoMoulin.Dessiner(g, new RectangleF(0, 0, taille, taille));
                using (var police = Polices.Creer(taille * 0.33f))
                using (var pinceau = new SolidBrush(Violet))
                    g.DrawString("Fait par Priraro Formations, www.formations.example", police, pinceau, taille * 1.25f, taille * 0.24f);
            };
            _contenu.Controls.Add(signature);
            _y += 56;
        }

        /// <summary>
        /// A note is a fixed 440 by 84 box, so long text wraps inside it. It moves _y down by 90 no
        /// matter how many lines the text actually takes.
        /// </summary>
        private void Note(string texte)
        {
            var libelle = new Label
            {
                Text = texte, Location = new Point(16, _y + 6), Size = new Size(440, 84),
                ForeColor = VioletClair
            };
            _contenu.Controls.Add(libelle);
            _y += 90;
        }

        private static readonly Color Violet = Color.FromArgb(90, 0, 160);
        private static readonly Color VioletClair = Color.FromArgb(112, 0, 192);
        private static readonly Color Turquoise = Color.FromArgb(64, 240, 224);
        private static readonly Color Lavande = Color.FromArgb(244, 238, 250);
        /// <summary>
        /// The names are at once the tab labels, the tab tags compared in Montrer, the cases in
        /// Composer and the keys passed to RemettreParDefaut. The last name reaches Composer's
        /// default case.
        /// </summary>
        private static readonly string[] Pages = { "Halo", "Clics", "Projecteur", "Loupe", "Touches", "Dessin", "Raccourcis", "Général" };
        private readonly Controleur _controleur;
        /// <summary>
        /// Running vertical position for the next row, in unscaled pixels, reset to 6 on each
        /// rebuild.
        /// </summary>
        private int _y;
        /// <summary>
        /// Screen scale factor, fixed at construction and reused for every rebuild and colour
        /// picker.
        /// </summary>
        private readonly float _facteur;
        /// <summary>
        /// Panel that holds the current page, placed right of the 160 px menu and below the 64 px
        /// header.
        /// </summary>
        private readonly Panel _contenu = new Panel
        {
            Location = new Point(170, 68), Size = new Size(470, 452), BackColor = Color.White
        };
        private readonly List<Button> _onglets = new List<Button>();
        private readonly ToolTip _bulle = new ToolTip();
        /// <summary>
        /// Page shown last; activation, colour choice and installation rebuild it instead of going
        /// back to the first page.
        /// </summary>
        private string _page = Pages[0];
        /// <summary>
        /// Settings snapshot taken on deactivation, null until the window first loses focus.
        /// </summary>
        private string _affiches;
    }
}
