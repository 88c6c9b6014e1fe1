using System;
using System.Drawing;

namespace Pointeur.Coeur
{
    /// <summary>
    /// La géométrie des traits du dessin.
    /// </summary>
    public static class GeometrieDessin
    {
        /// <summary>
        /// Les couleurs du dessin : celles de la charte Priraro (Violet changeant,
        /// Verte éclatante, Turquoise) puis rouge, jaune, bleu vif, blanc et
        /// noir.
        /// </summary>
        public static readonly Color[] Palette =
        {
            Color.FromArgb(112, 0, 192),   // Violet changeant
            Color.FromArgb(16, 198, 102),  // Verte éclatante
            Color.FromArgb(64, 240, 224),  // Turquoise
            Color.FromArgb(255, 0, 0),
            Color.FromArgb(255, 224, 0),
            Color.FromArgb(0, 0x80, 0xff), // Un bleu vif
            Color.White,
            Color.Black,
        };

        /// <summary>
        /// La pointe de l'outil flèche : un triangle dont le sommet est au
        /// bout du trait, aucun point quand le trait fait moins d'un pixel.
        /// </summary>
        public static PointF[] PointeDeFleche(Point debut, Point fin, float taille)
        {
            double dx = fin.X - debut.X;
            double dy = fin.Y - debut.Y;
            double longueur = Math.Sqrt((dx * dx) + (dy * dy));
            // With integer coordinates, any two distinct points are at least 1 apart. The empty
            // result therefore only occurs when debut equals fin, where there is no direction.
            if (longueur < 1)
            {
                return new PointF[0];
            }

            // This is the unit vector along the line. (-uy, ux) is its perpendicular, which places
            // the two base corners.
            double ux = dx / longueur, uy = dy / longueur;

            double baseX = fin.X - (ux * taille);
            double baseY = fin.Y - (uy * taille);
            double demiLargeur = taille * 0.5;

            // Example: debut (0,0), fin (10,0) and taille 4 give the tip (10,0) and base corners
            // (6,2) and (6,-2). The head is taille long and taille wide.
            return new[]
            {
                new PointF(fin.X, fin.Y),
                new PointF((float)(baseX - (uy * demiLargeur)), (float)(baseY + (ux * demiLargeur))),
                new PointF((float)(baseX + (uy * demiLargeur)), (float)(baseY - (ux * demiLargeur))),
            };
        }

        /// <summary>
        /// La boîte d'un outil rectangulaire ou elliptique, les angles dans
        /// n'importe quel ordre.
        /// </summary>
        public static Rectangle Cadre(Point a, Point b)
        {
            // Example: a (10,5) and b (2,8) give X 2, Y 5, width 8, height 3. The right and bottom
            // edges lie outside the rectangle.
            return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }
    }
}
