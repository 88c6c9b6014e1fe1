using System;
using System.Drawing;

namespace Pointeur.Coeur
{
    /// <summary>
    /// Calculs purs, sans Windows : mise à l'échelle, animation du clic, loupe
    /// et projecteur.
    /// </summary>
    public static class Calculs
    {
        /// <summary>
        /// Le nombre d'étapes de l'animation du clic.
        /// </summary>
        public const int EtapesDuClic = 16;

        /// <summary>
        /// Le diamètre à la dernière étape du clic, en fraction du diamètre
        /// entier.
        /// </summary>
        public const double FinDuClic = 0.14;

        /// <summary>
        /// L'échelle d'affichage : 1 à 96 points par pouce, 1,5 à 144.
        /// </summary>
        public static double Echelle(int pointsParPouce)
        {
            // Zero or negative DPI counts as 96, so the scale is 1.
            return pointsParPouce > 0 ? pointsParPouce / 96.0 : 1.0;
        }

        /// <summary>
        /// La taille en pixels, jamais sous 1, sans quoi une forme de 0,7 px
        /// disparaît à 75 %.
        /// </summary>
        public static int EnPixels(int valeur, double echelle)
        {
            // Example: 24 at scale 1.25 gives 30.
            return Math.Max(1, (int)Math.Round(valeur * echelle));
        }

        /// <summary>
        /// A quelle étape du clic on en est, de 0 à 15. Le petit ajout évite
        /// qu'un arrondi ne fasse tomber l'avancement juste sous une étape.
        /// </summary>
        public static int EtapeDuClic(double avancement)
        {
            // Example: 0.5 gives floor(7.5) = 7; 1.0 or more gives 15; negative values give 0.
            return (int)Math.Floor(Math.Max(0.0, Math.Min(1.0, avancement)) * (EtapesDuClic - 1) + 1e-9);
        }

        /// <summary>
        /// Le diamètre à l'étape donnée, du diamètre entier à la première
        /// étape jusqu'à <see cref="FinDuClic"/> de celui-ci à la dernière.
        /// </summary>
        public static double DiametreDuClic(int etape, int entier)
        {
            int e = Borner(etape, 0, EtapesDuClic - 1);
            // Step 0 gives 1 and step 15 gives 0.14. With 40 px at the last step the diameter is
            // 5.6.
            double retrecissement = 1.0 - (1.0 - FinDuClic) * e / (EtapesDuClic - 1);
            // A diameter of zero still yields a visible ring.
            return Math.Max(1, entier) * retrecissement;
        }

        /// <summary>
        /// L'épaisseur du trait, jamais sous 2 pixels.
        /// </summary>
        public static float EpaisseurDuClic(int entier)
        {
            // Example: 40 px gives 2, 100 px gives 5.
            return Math.Max(2f, entier / 20f);
        }

        /// <summary>
        /// Le pourcentage, borné de 0 à 100, en octet de 0 à 255.
        /// </summary>
        public static byte Octet(int pourcent)
        {
            // Multiply before the integer division: 50 gives 127 and 100 gives 255.
            return (byte)(Borner(pourcent, 0, 100) * 255 / 100);
        }

        /// <summary>
        /// La valeur bornée aux deux extrémités.
        /// </summary>
        public static int Borner(int valeur, int mini, int maxi)
        {
            if (valeur < mini)
            {
                return mini;
            }
            return valeur > maxi ? maxi : valeur;
        }

        /// <summary>
        /// Le côté, en pixels, de la zone d'écran que la bulle agrandie
        /// montre.
        /// </summary>
        public static int CoteSourceLoupe(int diametre, int zoomPourcent)
        {
            // A zoom under 100 counts as 100, so the source is never larger than the bubble.
            // Example: 200 px at 300% gives 67.
            return Math.Max(1, (int)Math.Round(diametre * 100.0 / Math.Max(zoomPourcent, 100)));
        }

        /// <summary>
        /// L'écart entre le pointeur et la bulle de la loupe, posée en
        /// diagonale : assez pour que la bulle ne recouvre pas la zone qu'elle
        /// agrandit, jamais sous la marge.
        /// </summary>
        public static int EcartBulleLoupe(int diametre, int zoomPourcent, int marge)
        {
            double source = CoteSourceLoupe(diametre, zoomPourcent);
            double demiDiametre = diametre / 2.0;
            // The bubble is offset by ecart on both axes, so the distance between centres is
            // (ecart + r)·√2. That distance must exceed half the source plus r plus the margin.
            // Example: diameter 200, zoom 200, margin 10 gives (50 + 100 + 10)/1.414 − 100 = 13.1,
            // rounded up to 14.
            var palier = (source / 2.0 + demiDiametre + marge) / Math.Sqrt(2) - demiDiametre;
            return (int)Math.Ceiling(Math.Max(marge, palier));
        }

        /// <summary>
        /// La position, en coin, de la bulle de la loupe : en bas à droite du
        /// pointeur, basculée de l'autre côté quand elle sortirait de l'écran,
        /// puis ramenée dans l'écran.
        /// </summary>
        public static Point PlacerBulleLoupe(Point souris, int diametre, int ecart, Rectangle ecran)
        {
            // Flip only if the other side fits. Otherwise stay and let the final clamp pull it in.
            bool aGauche = souris.X + ecart + diametre > ecran.Right
                && souris.X - ecart - diametre >= ecran.Left;
            bool enHaut = souris.Y + ecart + diametre > ecran.Bottom
                && souris.Y - ecart - diametre >= ecran.Top;
            int x = aGauche ? souris.X - ecart - diametre : souris.X + ecart;
            int y = enHaut ? souris.Y - ecart - diametre : souris.Y + ecart;
            // If the bubble is larger than the screen, Max is applied last, so the left and top
            // edges win.
            return new Point(
                Math.Max(ecran.Left, Math.Min(x, ecran.Right - diametre)),
                Math.Max(ecran.Top, Math.Min(y, ecran.Bottom - diametre)));
        }

        /// <summary>
        /// L'obscurcissement d'un point de la fenêtre du projecteur (alpha de
        /// l'ombre, de 0 dans le cercle à <paramref name="noirceurMaxi"/> hors
        /// de son anneau de <paramref name="fondu"/> pixels) : 0 dans le trou,
        /// étalé en courbe lisse sur l'anneau, plein au-delà. L'anneau ne
        /// descend pas sous un pixel et demi, sous quoi le bord se crénelerait
        /// malgré la courbe.
        /// </summary>
        public static byte NoirceurProjecteur(double distance, double rayon, double fondu, byte noirceurMaxi)
        {
            double largeurFonduCalcul = Math.Max(fondu, 1.5);
            double bord = rayon - largeurFonduCalcul;
            if (distance <= bord)
            {
                return 0;
            }
            if (distance >= rayon)
            {
                return noirceurMaxi;
            }

            double t = (distance - bord) / largeurFonduCalcul;
            // Smoothstep 3t² − 2t³ has zero slope at both ends of the ring, so there is no visible
            // step there.
            t = t * t * (3 - 2 * t);
            return (byte)Math.Round(noirceurMaxi * t);
        }

        /// <summary>
        /// Remplit les pixels d'une fenêtre carrée de <paramref name="cote"/>
        /// pixels : noir opaque autour d'un cercle transparent au bord fondu.
        /// Le quart nord-ouest du carré est calculé et recopié trois fois, le
        /// cercle étant symétrique.
        /// </summary>
        public static void CercleProjecteur(int[] points, int cote, double fondu)
        {
            double rayon = cote / 2.0;
            // The fade is limited to the radius so the fade ring never extends past the centre.
            fondu = Math.Min(fondu, rayon);
            double noyau = rayon - Math.Max(fondu, 1.5);
            // -1 is below every squared distance, so an empty core makes no pixel fully
            // transparent.
            double noyauCarre = noyau > 0 ? noyau * noyau : -1;
            double rayonCarre = rayon * rayon;

            // Rounding up includes the middle row and column of an odd side. They are written
            // twice with the same value.
            int demi = (cote + 1) / 2;
            for (int y = 0; y < demi; y++)
            {
                // +0.5 measures from the pixel's centre.
                double dy = y + 0.5 - rayon;
                int nord = y * cote;
                int sud = (cote - 1 - y) * cote;
                for (int x = 0; x < demi; x++)
                {
                    double dx = x + 0.5 - rayon;
                    double carre = dx * dx + dy * dy;
                    int alpha;
                    if (carre <= noyauCarre)
                    {
                        alpha = 0;
                    }
                    else if (carre >= rayonCarre)
                    {
                        alpha = unchecked((int)0xff000000);
                    }
                    else
                    {
                        // Only the alpha byte is set. With colour channels at 0, the pixel is
                        // black and validly premultiplied.
                        alpha = NoirceurProjecteur(Math.Sqrt(carre), rayon, fondu, 255) << 24;
                    }

                    // The column mirrored from x.
                    int ouest = cote - 1 - x;
                    points[nord + x] = alpha;
                    points[nord + ouest] = alpha;
                    points[sud + x] = alpha;
                    points[sud + ouest] = alpha;
                }
            }
        }
    }
}
