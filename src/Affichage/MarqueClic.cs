using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using Pointeur.Coeur;
using Pointeur.Natif;

namespace Pointeur.Affichage {
    /// <summary>
    /// Le rond d'un bouton de la souris : plein tant que le bouton est enfoncé, puis il rétrécit
    /// pendant la durée réglée et s'efface
    /// </summary>
    internal sealed class MarqueClic : IDisposable {
        /// <summary>
        /// Every step of the shrinking ring is drawn into a square of fixed size, so the ring's
        /// centre stays on the cursor while it shrinks.
        /// </summary>
        readonly FenetreCalque _fenetre = new FenetreCalque();
        readonly Func<Reglages, Color> _couleurDuBouton;
        /// <summary>
        /// At 15 ms a tick comes much more often than a step changes. Animer only redraws when the
        /// step index changes, so most ticks draw nothing.
        /// </summary>
        readonly System.Windows.Forms.Timer _animation = new System.Windows.Forms.Timer { Interval = 15 };
        readonly Stopwatch _depuisRelache = new Stopwatch();
        Reglages _reglages;
        int _diametre;
        /// <summary>
        /// -1 means the ring is hidden. Deplacer and Relacher do nothing in that state.
        /// </summary>
        int _etape = -1;

        public MarqueClic(Func<Reglages, Color> couleurDuBouton) {
            _couleurDuBouton = couleurDuBouton;
            _animation.Tick += delegate { Animer(); };
        }

        public IntPtr Poignee { get { return _fenetre.Poignee; } }

        public void Configurer(Reglages reglages) {
            _reglages = reglages;
            if (!reglages.ClicsActifs) Effacer();
        }

        public void Appuyer(Point souris, double echelle) {
            if (_reglages == null || !_reglages.ClicsActifs) return;
            // Stop any shrink still running from the previous press, or its next tick would
            // overwrite the full ring drawn below.
            _animation.Stop();
            _diametre = Calculs.EnPixels(_reglages.ClicTaille, echelle);
            // Draw before placing: Deplacer returns early while _etape is -1, and it centres the
            // window using the size of the new image.
            Dessiner(0);
            Deplacer(souris);
        }

        /// <summary>Le rond reste sur le curseur tant qu'il se voit</summary>
        public void Deplacer(Point souris) {
            if (_etape < 0) return;
            Size taille = _fenetre.TailleImage;
            _fenetre.Placer(souris.X - taille.Width / 2, souris.Y - taille.Height / 2);
        }

        public void Relacher() {
            if (_etape < 0) return;
            // A duration of zero or less removes the ring at release. This also keeps Animer from
            // dividing by zero.
            if (_reglages.ClicDuree <= 0) { Effacer(); return; }
            _depuisRelache.Restart();
            _animation.Start();
        }

        void Animer() {
            // Example: with a 400 ms duration and 200 ms elapsed, progress is 0.5, which gives
            // step 7.
            double avancement = _depuisRelache.Elapsed.TotalMilliseconds / _reglages.ClicDuree;
            if (avancement >= 1) { Effacer(); return; }
            int etape = Calculs.EtapeDuClic(avancement);
            if (etape != _etape) Dessiner(etape);
        }

        void Effacer() {
            _animation.Stop();
            _etape = -1;
            _fenetre.Masquer();
        }

        /// <summary>Chaque étape n'est dessinée qu'une fois : l'image garde la même taille, le rond rétrécit dedans</summary>
        void Dessiner(int etape) {
            _etape = etape;
            float trait = Calculs.EpaisseurDuClic(_diametre);
            // Leave room for the pen width plus 4 px so the antialiased stroke is not clipped.
            // Example: diameter 40 gives a 2 px pen and a 46 px side.
            int cote = _diametre + (int)Math.Ceiling(trait) + 4;
            float diametre = (float)Calculs.DiametreDuClic(etape, _diametre);
            Color couleur = Color.FromArgb(Calculs.Octet(_reglages.ClicOpacite), _couleurDuBouton(_reglages));

            using (Bitmap image = new Bitmap(cote, cote, PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(image))
                using (Pen stylo = new Pen(couleur, trait)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.DrawEllipse(stylo, (cote - diametre) / 2f, (cote - diametre) / 2f, diametre, diametre);
                }
                _fenetre.DefinirImage(image);
            }
        }

        public void PasserDevant() {
            _fenetre.PasserDevant();
        }

        public void Dispose() {
            _animation.Dispose();
            _fenetre.Dispose();
        }
    }
}
