/*
 * Builds and keeps the notification-area icon with its menu, and forwards each menu command to the
 * Controleur given to the constructor. The constructor builds the menu and the two icon images
 * once. Actualiser must then be called with the current settings to sync check marks, shortcut
 * labels and which of the two icons is shown. The start-with-Windows check is reread from
 * DemarrageWindows each time the menu opens. Prevenir shows a warning balloon, and Dispose hides
 * the icon and frees both native icon handles made in the constructor.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Pointeur.Coeur;
using Pointeur.Natif;
using Pointeur.Stockage;

namespace Pointeur
{
    /// <summary>
    /// L'icône près de l'horloge et tous ses menus.
    /// </summary>
    internal sealed class IconeNotification : IDisposable
    {
        private readonly NotifyIcon _icone = new NotifyIcon();
        /// <summary>
        /// Kept as fields so Actualiser can update their check marks and shortcut labels after
        /// construction.
        /// </summary>
        private readonly ToolStripMenuItem _halo, _clics, _projecteur, _loupe, _touches, _dessin, _barre, _demarrage;
        /// <summary>
        /// Native handles behind the two Icon objects; Dispose destroys both, so they must stay
        /// valid for the object's whole life.
        /// </summary>
        private IntPtr _poigneeTouches;
        private Icon _iconeNormale, _iconeTouches;
        private IntPtr _poignee;

        public IconeNotification(Controleur controleur)
        {
            // Each feature item only asks the controller to toggle; its check mark changes when
            // Actualiser is next called, not here.
            _halo = Entree("Cercle autour de la souris", (a, b) => controleur.Basculer(Fonction.Halo));
            _clics = Entree("Clics en couleur", (a, b) => controleur.Basculer(Fonction.Clics));
            _projecteur = Entree("Projecteur", (a, b) => controleur.Basculer(Fonction.Projecteur));
            _loupe = Entree("Loupe", (a, b) => controleur.Basculer(Fonction.Loupe));
            _touches = Entree("Touches tapées", (a, b) => controleur.Basculer(Fonction.Touches));
            _dessin = Entree("Dessin à l'écran", (a, b) => controleur.Basculer(Fonction.Dessin));

            var menu = new ContextMenuStrip();
            menu.Items.Add(_halo);
            menu.Items.Add(_clics);
            menu.Items.Add(_projecteur);
            menu.Items.Add(_loupe);
            menu.Items.Add(_touches);
            menu.Items.Add(_dessin);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Entree("Réglages…", (a, b) => controleur.OuvrirReglages()));
            // The toolbar item flips BarreVisible through the controller's Modifier callback
            // rather than toggling a feature.
            _barre = Entree("Barre d'outils", (a, b) => controleur.Modifier(r => r.BarreVisible = !r.BarreVisible));
            menu.Items.Add(_barre);
            // Toggles start with Windows from its current real state, then rereads it, so the
            // check shows what DemarrageWindows actually reports rather than the requested value.
            _demarrage = Entree("Démarrer avec Windows", (a, b) =>
            {
                DemarrageWindows.Definir(!DemarrageWindows.EstActif());
                _demarrage.Checked = DemarrageWindows.EstActif();
            });
            // The startup, settings-file and reload items are added only when the controller
            // reports a settings location; otherwise _demarrage is built but never appears in the
            // menu.
            if (controleur.EmplacementReglages != null)
            {
                menu.Items.Add(_demarrage);
                menu.Items.Add(Entree("Ouvrir le fichier de réglages (avancé)",
                    (a, b) => OuvrirDansBlocNotes(controleur.EmplacementReglages)));
                menu.Items.Add(Entree("Recharger les réglages", (a, b) => controleur.Recharger()));
                menu.Items.Add(new ToolStripSeparator());
            }
            menu.Items.Add(Entree("Quitter", (a, b) => controleur.Quitter()));

            // Both images are drawn once here; each bitmap is disposed right after GetHicon
            // because the icon lives on through the native handle.
            using (var image = DessinerIcone(false))
            {
                _poignee = image.GetHicon(); // à libérer à la main, sinon le tas GDI se remplit de copies
                _iconeNormale = Icon.FromHandle(_poignee);
            }
            using (var image = DessinerIcone(true))
            {
                _poigneeTouches = image.GetHicon();
                _iconeTouches = Icon.FromHandle(_poigneeTouches);
            }
            _icone.Icon = _iconeNormale;
            _icone.Text = "Priraro Halo";
            // Refreshed on every opening because the startup state can change outside this menu.
            menu.Opening += (a, b) => _demarrage.Checked = DemarrageWindows.EstActif();
            _icone.ContextMenuStrip = menu;
            // A right click already opens the assigned context menu; this handler makes a left
            // click open the same menu at the cursor, and ignores other buttons.
            _icone.MouseUp += (expediteur, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                Win.SetForegroundWindow(menu.Handle);
                menu.Show(Cursor.Position);
            };
            _icone.Visible = true;
        }

        /// <summary>
        /// Copies the settings into the menu; a disabled shortcut gets an empty display string so
        /// no key text shows. It also swaps the icon and tooltip while typed keys are displayed.
        /// </summary>
        public void Actualiser(Reglages reglages)
        {
            _halo.Checked = reglages.HaloActif;
            _clics.Checked = reglages.ClicsActifs;
            _projecteur.Checked = reglages.ProjecteurActif;
            _halo.ShortcutKeyDisplayString = reglages.HaloRaccourciActif ? reglages.HaloRaccourci.ToString() : "";
            _clics.ShortcutKeyDisplayString = reglages.ClicsRaccourciActif ? reglages.ClicsRaccourci.ToString() : "";
            _projecteur.ShortcutKeyDisplayString = reglages.ProjecteurRaccourciActif ? reglages.ProjecteurRaccourci.ToString() : "";
            _loupe.Checked = reglages.LoupeActive;
            _loupe.ShortcutKeyDisplayString = reglages.LoupeRaccourciActif ? reglages.LoupeRaccourci.ToString() : "";
            _barre.Checked = reglages.BarreVisible;
            _demarrage.Checked = DemarrageWindows.EstActif();
            _dessin.Checked = reglages.DessinActif;
            _dessin.ShortcutKeyDisplayString = reglages.DessinRaccourciActif ? reglages.DessinRaccourci.ToString() : "";
            _touches.Checked = reglages.TouchesActives;
            _touches.ShortcutKeyDisplayString = reglages.TouchesRaccourciActif ? reglages.TouchesRaccourci.ToString() : "";
            _icone.Icon = reglages.TouchesActives ? _iconeTouches : _iconeNormale;
            _icone.Text = reglages.TouchesActives ? "Priraro Halo (touches affichées)" : "Priraro Halo";
        }

        public void Prevenir(string message)
        {
            // The balloon asks for 6000 ms with a warning icon and a fixed title.
            _icone.ShowBalloonTip(6000, "Priraro Halo", message, ToolTipIcon.Warning);
        }

        private static ToolStripMenuItem Entree(string texte, EventHandler action)
        {
            return new ToolStripMenuItem(texte, null, action);
        }

        /// <summary>
        /// Opens the path in notepad.exe from the system directory, wrapped in quotes so spaces
        /// keep it a single argument. Any failure is swallowed, and the using only releases the
        /// Process object, not the editor.
        /// </summary>
        private static void OuvrirDansBlocNotes(string chemin)
        {
            try
            {
                using (Process.Start(Path.Combine(Environment.SystemDirectory, "notepad.exe"), "\"" + chemin + "\"")) { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Le logo avec une flèche de souris blanche ; le témoin des touches ajoute une pastille en bas à gauche.
        /// Dessiné huit fois plus grand, puis réduit à la taille des petites icônes.
        /// </summary>
        internal static Bitmap DessinerIcone(bool temoinTouches)
        {
            // The side follows the system small-icon width but never goes below 16; drawing at
            // eight times that (16 gives 128 px) and then scaling down smooths the edges.
            int cote = Math.Max(16, SystemInformation.SmallIconSize.Width);
            int grand = cote * 8;
            using (var image = new Bitmap(grand, grand))
            {
                using (var g = Graphics.FromImage(image))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // A 3% margin on each side: at 128 px the logo fills a 120.32 px square
                    // starting at 3.84.
                    float marge = grand * 0.03f;
                    Pointeur.Affichage.LogoMoulin.Dessiner(g, new RectangleF(marge, marge, grand - 2f * marge, grand - 2f * marge));

                    var points = new PointF[Fleche.Length];
                    for (int i = 0; i < Fleche.Length; i++)
                    {
                        // Arrow points are scaled by 0.62 and shifted toward the lower right of
                        // the logo; at 128 px the point (0.57, 0.58) lands near (96.4, 89.5).
                        points[i] = new PointF(grand * (0.4f + Fleche[i].X * 0.62f), grand * (0.34f + Fleche[i].Y * 0.62f));
                    }
                    // Fill first, then draw the outline with rounded joins over it, so the border
                    // stays on top.
                    g.FillPolygon(Brushes.White, points);
                    using (var contour = new Pen(Color.Black, grand * 0.045f) { LineJoin = LineJoin.Round })
                    {
                        g.DrawPolygon(contour, points);
                    }

                    if (temoinTouches)
                    {
                        // The badge diameter is 40% of the side, inset 2% from the left and
                        // bottom: at 128 px it is a 51.2 px circle at (2.56, 74.24).
                        float diametre = grand * 0.4f;
                        float gauche = grand * 0.02f;
                        float haut = grand - diametre - grand * 0.02f;
                        using (var fond = new SolidBrush(Color.FromArgb(64, 240, 224)))
                        {
                            g.FillEllipse(fond, gauche, haut, diametre, diametre);
                        }
                        using (var bord = new Pen(Color.FromArgb(32, 32, 32), grand * 0.04f))
                        {
                            g.DrawEllipse(bord, gauche, haut, diametre, diametre);
                        }
                    }
                }

                // The small bitmap is returned undisposed and belongs to the caller; the large one
                // is disposed by the enclosing using.
                var petite = new Bitmap(cote, cote);
                using (var g = Graphics.FromImage(petite))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(image, new Rectangle(0, 0, cote, cote), 0, 0, grand, grand, GraphicsUnit.Pixel);
                }
                return petite;
            }
        }

        /// <summary>
        /// Hides the icon before disposing it so it leaves the notification area, then destroys
        /// both handles taken with GetHicon.
        /// </summary>
        public void Dispose()
        {
            _icone.Visible = false;
            _icone.Dispose();
            Win.DestroyIcon(_poignee);
            Win.DestroyIcon(_poigneeTouches);
        }

        /// <summary>
        /// Arrow outline as seven points given as fractions, scaled and placed by DessinerIcone.
        /// </summary>
        private static readonly PointF[] Fleche = new PointF[]
        {
            new PointF(0f, 0f), new PointF(0f, 0.8f), new PointF(0.19f, 0.62f), new PointF(0.33f, 0.93f),
            new PointF(0.45f, 0.88f), new PointF(0.31f, 0.58f), new PointF(0.57f, 0.58f),
        };
    }
}
