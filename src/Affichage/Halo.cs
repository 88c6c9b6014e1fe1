using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using Pointeur.Coeur;
using Pointeur.Natif;

namespace Pointeur.Affichage {
    /// <summary>
    /// Le halo qui suit le pointeur : un anneau transparent tracé par-dessus tous les écrans,
    /// jamais la fenêtre du curseur lui-même, pour ne pas toucher aux formes que l'utilisateur
    /// connaît.
    /// </summary>
    internal sealed class Halo : IDisposable {
        private readonly FenetreCalque _fenetre = new FenetreCalque();
        private Reglages _reglages;
        private double _echelle = -1;

        public IntPtr Poignee { get { return _fenetre.Poignee; } }

        /// <summary>Recharge l'allure du halo et le replace sous le pointeur</summary>
        public void Configurer(Reglages reglages, Point souris, double echelle) {
            _reglages = reglages;
            _echelle = -1;

            if (!reglages.HaloActif) { _fenetre.Masquer(); return; }
            Deplacer(souris, echelle);
        }

        public void Deplacer(Point souris, double echelle) {
            if (_reglages == null || !_reglages.HaloActif) return;

            if (echelle != _echelle) {
                _echelle = echelle;
                using (Bitmap image = Dessiner(_reglages, echelle)) _fenetre.DefinirImage(image);
            }

            Size taille = _fenetre.TailleImage;
            _fenetre.Placer(souris.X - taille.Width / 2, souris.Y - taille.Height / 2);
        }

        public void PasserDevant() {
            _fenetre.PasserDevant();
        }

        // ----------------------------------------------------------------- le dessin

        /// <summary>Sert à l'affichage en direct comme à l'aperçu dans la fenêtre des réglages</summary>
        internal static Bitmap Dessiner(Reglages r, double echelle) {
            int diametre = Calculs.EnPixels(r.HaloTaille, echelle);
            Bitmap image = new Bitmap(diametre + 4, diametre + 4, PixelFormat.Format32bppArgb);

            using (Graphics g = Graphics.FromImage(image)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                Color anneau = Color.FromArgb(Calculs.Octet(r.HaloOpacite), r.HaloCouleur);
                float epaisseur = Math.Min(Calculs.EnPixels(r.HaloEpaisseur, echelle), diametre / 2f);

                if (epaisseur >= diametre / 2f - 0.5f) {
                    using (SolidBrush pinceau = new SolidBrush(anneau))
                        g.FillEllipse(pinceau, 2, 2, diametre, diametre);
                } else {
                    using (Pen stylo = new Pen(anneau, epaisseur))
                        g.DrawEllipse(stylo, 2 + epaisseur / 2f, 2 + epaisseur / 2f, diametre - epaisseur, diametre - epaisseur);
                }
            }
            return image;
        }

        public void Dispose() { _fenetre.Dispose(); }
    }
}
