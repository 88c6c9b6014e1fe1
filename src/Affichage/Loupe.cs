using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Pointeur.Coeur;
using Pointeur.Natif;

namespace Pointeur.Affichage {
    /// <summary>
    /// La loupe : la fenêtre Magnifier de Windows dans une bulle ronde, à côté du pointeur ou
    /// centrée dessus, avec son bord et son repère dessinés par-dessus
    /// </summary>
    internal sealed class Loupe : IDisposable {
        const int Bord = 3;
        readonly FenetreCalque _dessus = new FenetreCalque();
        readonly Timer _suivi = new Timer { Interval = 15 };
        IntPtr[] _exclues = new IntPtr[0];
        Reglages _reglages;
        FenetreSimple _hote;
        IntPtr _agrandie;
        int _diametre = -1;

        public Loupe() {
            _suivi.Tick += delegate { Suivre(); };
        }

        /// <summary>Windows n'a pas de loupe sur ce PC : la bulle reste cachée</summary>
        public bool EnEchec { get; private set; }

        public void NePasAgrandir(IntPtr[] fenetres) {
            _exclues = fenetres;
        }

        public void Configurer(Reglages reglages) {
            _reglages = reglages;
            _diametre = -1;
            if (!reglages.LoupeActive) { Eteindre(); return; }
            if (EnEchec || !Allumer()) return;

            float zoom = reglages.LoupeZoom / 100f;
            Win.MAGTRANSFORM transformation = new Win.MAGTRANSFORM { v = new[] { zoom, 0, 0, 0, zoom, 0, 0, 0, 1f } };
            Win.MagSetWindowTransform(_agrandie, ref transformation);
            try { Win.MagSetLensUseBitmapSmoothing(_agrandie, reglages.LoupeLissage); }
            catch (EntryPointNotFoundException) { } // Windows d'avant 2018 : l'image reste adoucie
            _suivi.Start();
            Suivre();
            _hote.Afficher();
        }

        bool Allumer() {
            if (_hote != null) return true;
            bool initialisee = false;
            try {
                initialisee = Win.MagInitialize();
                if (initialisee) {
                    _hote = new FenetreSimple(true);
                    _agrandie = Win.CreateWindowEx(0, "Magnifier", "", Win.WS_CHILD | Win.WS_VISIBLE | Win.MS_SHOWMAGNIFIEDCURSOR,
                        0, 0, 1, 1, _hote.Handle, IntPtr.Zero, Marshal.GetHINSTANCE(typeof(Loupe).Module), IntPtr.Zero);
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            if (_agrandie != IntPtr.Zero) {
                var exclues = new List<IntPtr>(_exclues) { _dessus.Poignee, _hote.Handle };
                Win.MagSetWindowFilterList(_agrandie, Win.MW_FILTERMODE_EXCLUDE, exclues.Count, exclues.ToArray());
                return true;
            }
            EnEchec = true;
            if (_hote != null) { _hote.Dispose(); _hote = null; }
            if (initialisee) Win.MagUninitialize();
            return false;
        }

        void Eteindre() {
            _suivi.Stop();
            _dessus.Masquer();
            if (_hote == null) return;
            Win.DestroyWindow(_agrandie);
            _agrandie = IntPtr.Zero;
            _hote.Dispose();
            _hote = null;
            Win.MagUninitialize();
        }

        void Suivre() {
            Point souris = Ecrans.PositionSouris();
            double echelle = Ecrans.EchelleAu(souris);
            int diametre = Calculs.EnPixels(_reglages.LoupeTaille, echelle);
            if (diametre != _diametre) Redimensionner(diametre);

            Point coin = Coin(souris, diametre, _reglages.LoupeZoom, _reglages.LoupeACote,
                              Screen.FromPoint(souris).Bounds, echelle);
            _hote.Placer(coin.X, coin.Y, diametre, diametre);
            _dessus.Placer(coin.X - Bord, coin.Y - Bord);

            int cote = Calculs.CoteSourceLoupe(diametre, _reglages.LoupeZoom);
            Win.MagSetWindowSource(_agrandie, new Win.RECT(souris.X - cote / 2, souris.Y - cote / 2,
                                                         souris.X - cote / 2 + cote, souris.Y - cote / 2 + cote));
        }

        /// <summary>Le coin de la bulle : en diagonale du pointeur, dans son écran, ou centrée dessus</summary>
        internal static Point Coin(Point souris, int diametre, int zoom, bool aCote, Rectangle ecran, double echelle) {
            if (!aCote) return new Point(souris.X - diametre / 2, souris.Y - diametre / 2);
            int ecart = Calculs.EcartBulleLoupe(diametre, zoom, Calculs.EnPixels(16, echelle));
            return Calculs.PlacerBulleLoupe(souris, diametre, ecart, ecran);
        }

        void Redimensionner(int diametre) {
            _diametre = diametre;
            Win.SetWindowPos(_agrandie, IntPtr.Zero, 0, 0, diametre, diametre, Win.SWP_NOACTIVATE | Win.SWP_NOZORDER);
            Win.SetWindowRgn(_hote.Handle, Win.CreateEllipticRgn(0, 0, diametre + 1, diametre + 1), true);

            int cote = diametre + 2 * Bord;
            using (Bitmap image = new Bitmap(cote, cote, PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(image))
                using (Pen stylo = new Pen(_reglages.LoupeCouleur, Bord)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.DrawEllipse(stylo, Bord / 2f, Bord / 2f, cote - Bord, cote - Bord);
                    if (_reglages.LoupeRepere) {
                        float centre = cote / 2f, bras = Math.Max(6f, diametre / 16f);
                        stylo.Width = 2;
                        g.DrawLine(stylo, centre - bras, centre, centre + bras, centre);
                        g.DrawLine(stylo, centre, centre - bras, centre, centre + bras);
                    }
                }
                _dessus.DefinirImage(image);
            }
        }

        public void PasserDevant() {
            if (_hote == null) return;
            _hote.PasserDevant();
            _dessus.PasserDevant();
        }

        public void Dispose() {
            Eteindre();
            _suivi.Dispose();
            _dessus.Dispose();
        }
    }
}
