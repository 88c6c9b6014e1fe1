using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Pointeur.Coeur;
using Pointeur.Natif;

namespace Pointeur.Affichage {
    /// <summary>
    /// Le projecteur : tout l'écran assombri sauf un rond autour du pointeur. Le rond est un carré
    /// percé qui suit la souris ; quatre bandes unies couvrent le reste, on ne fait que les déplacer
    /// </summary>
    internal sealed class Projecteur : IDisposable {
        readonly FenetreCalque _carre = new FenetreCalque();
        readonly FenetreSimple[] _bandes = new FenetreSimple[4];
        Reglages _reglages;
        /// <summary>
        /// -1 never equals a real scale, so the first Deplacer after Configurer always rebuilds the
        /// square.
        /// </summary>
        double _echelle = -1;
        bool _affiche;

        public Projecteur() {
            for (int i = 0; i < _bandes.Length; i++) _bandes[i] = new FenetreSimple(false);
        }

        public void Configurer(Reglages reglages, Point souris, double echelle) {
            _reglages = reglages;
            // Size or fade may have changed, so force the square to be rebuilt.
            _echelle = -1;
            if (!reglages.ProjecteurActif) {
                _carre.Masquer();
                foreach (FenetreSimple bande in _bandes) bande.Masquer();
                _affiche = false;
                return;
            }
            byte noirceur = Calculs.Octet(reglages.ProjecteurAssombrissement);
            _carre.DefinirOpacite(noirceur);
            foreach (FenetreSimple bande in _bandes)
                Win.SetLayeredWindowAttributes(bande.Handle, 0, noirceur, Win.LWA_ALPHA);
            Deplacer(souris, echelle);
        }

        /// <summary>Ne fait que déplacer : le carré n'est refait que si l'échelle change</summary>
        public void Deplacer(Point souris, double echelle) {
            if (_reglages == null || !_reglages.ProjecteurActif) return;

            // Rebuilding costs cote² pixels. It happens only when the scale changes, for example
            // when the cursor moves to a monitor with a different DPI.
            if (echelle != _echelle) {
                _echelle = echelle;
                int cote = Calculs.EnPixels(_reglages.ProjecteurTaille, echelle);
                int[] points = new int[cote * cote];
                Calculs.CercleProjecteur(points, cote, _reglages.ProjecteurFondu * echelle);
                using (Bitmap image = new Bitmap(cote, cote, PixelFormat.Format32bppArgb)) {
                    BitmapData donnees = image.LockBits(new Rectangle(0, 0, cote, cote), ImageLockMode.WriteOnly, image.PixelFormat);
                    for (int y = 0; y < cote; y++)
                        Marshal.Copy(points, y * cote, donnees.Scan0 + y * donnees.Stride, cote);
                    image.UnlockBits(donnees);
                    _carre.DefinirImage(image);
                }
            }

            Size taille = _carre.TailleImage;
            Rectangle trou = new Rectangle(souris.X - taille.Width / 2, souris.Y - taille.Height / 2, taille.Width, taille.Height);
            _carre.Placer(trou.X, trou.Y);
            Rectangle[] bandes = Bandes(SystemInformation.VirtualScreen, trou);
            for (int i = 0; i < _bandes.Length; i++) {
                _bandes[i].Placer(bandes[i].X, bandes[i].Y, bandes[i].Width, bandes[i].Height);
                // The bands are shown only on the first placement. Later calls only move them.
                if (!_affiche) _bandes[i].Afficher();
            }
            _affiche = true;
        }

        /// <summary>Les quatre bandes qui couvrent l'écran autour du carré : haut, bas, gauche, droite</summary>
        internal static Rectangle[] Bandes(Rectangle ecran, Rectangle carre) {
            // The edges are clamped to the screen so no band ever gets a negative size. Example:
            // screen 0..1080 high with the square's top at -50 gives haut = 0, so the top band is
            // empty.
            int haut = Math.Max(ecran.Top, Math.Min(carre.Top, ecran.Bottom));
            int bas = Math.Min(ecran.Bottom, Math.Max(carre.Bottom, haut));
            int gauche = Math.Max(ecran.Left, Math.Min(carre.Left, ecran.Right));
            int droite = Math.Min(ecran.Right, Math.Max(carre.Right, gauche));
            return new[] {
                Rectangle.FromLTRB(ecran.Left, ecran.Top, ecran.Right, haut),
                Rectangle.FromLTRB(ecran.Left, bas, ecran.Right, ecran.Bottom),
                Rectangle.FromLTRB(ecran.Left, haut, gauche, bas),
                Rectangle.FromLTRB(droite, haut, ecran.Right, bas)
            };
        }

        public void PasserDevant() {
            // Before the first display the bands were never shown, so nothing is raised.
            if (!_affiche) return;
            foreach (FenetreSimple bande in _bandes) bande.PasserDevant();
            _carre.PasserDevant();
        }

        public void Dispose() {
            foreach (FenetreSimple bande in _bandes) bande.Dispose();
            _carre.Dispose();
        }
    }
}
