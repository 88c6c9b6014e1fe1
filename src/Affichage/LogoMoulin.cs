/*
 * Draws a multi-colour vector logo into any rectangle by parsing a fixed list of SVG path strings
 * into GraphicsPaths and filling them in array order. Dessiner scales the 1000 by 998 design
 * uniformly to fit, centres it, and restores the caller's graphics state afterwards. Lire is a
 * small tokenizer for absolute M, L, C and Z commands. It gathers numbers until the next letter,
 * then Appliquer turns the pending command and its numbers into path segments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace Pointeur.Affichage {
    /// <summary>
    /// Le moulin du logo, tracé en vectoriel : il s'affiche net à toutes les tailles, du pointeur
    /// de souris à l'affiche, sans pixelliser comme une image redimensionnée.
    /// </summary>
    internal static class LogoMoulin {
        /// <summary>
        /// One filled shape: an opaque colour and its path data.
        /// </summary>
        private sealed class Piece {
            public readonly Color Couleur;
            public readonly string Trace;
            /// <summary>
            /// Color.FromArgb(int) takes the top byte as alpha, which is zero for the 0xRRGGBB
            /// values below, so alpha is forced to 255.
            /// </summary>
            public Piece(int couleur, string trace) { Couleur = Color.FromArgb(255, Color.FromArgb(couleur)); Trace = trace; }
        }

        /// <summary>
        /// Design size in path units, used to compute the scale and the centring.
        /// </summary>
        private const float Largeur = 1000f;
        private const float Hauteur = 998f;

        public static void Dessiner(Graphics g, RectangleF zone) {
            // The tighter axis wins: a 200x100 zone gives min(0.2, 100/998) ≈ 0.1002, so the logo
            // is about 100.2 wide and is offset 49.9 horizontally.
            float facteur = Math.Min(zone.Width / Largeur, zone.Height / Hauteur);
            // The container isolates the transform and smoothing changes, and EndContainer
            // restores them for the caller.
            GraphicsContainer memoire = g.BeginContainer();

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Translation is set before scaling, so the offset is in zone pixels rather than
            // design units.
            g.TranslateTransform(zone.X + (zone.Width - Largeur * facteur) / 2f,
                                 zone.Y + (zone.Height - Hauteur * facteur) / 2f);
            g.ScaleTransform(facteur, facteur);

            foreach (Piece piece in Pieces) {
                // Each piece's path is reparsed on every call, and later pieces paint over earlier
                // ones.
                using (GraphicsPath chemin = Lire(piece.Trace))
                using (SolidBrush pinceau = new SolidBrush(piece.Couleur))
                    g.FillPath(pinceau, chemin);
            }
            g.EndContainer(memoire);
        }

        /// <summary>Lit une trace SVG du sous-ensemble M L C Z (absolu)</summary>
        private static GraphicsPath Lire(string trace) {
            GraphicsPath chemin = new GraphicsPath(FillMode.Winding);
            List<float> nombres = new List<float>();
            PointF courant = PointF.Empty;
            char ordre = ' ';

            int i = 0;
            // Runs one position past the end and reads a virtual 'Z' there, which flushes the
            // pending command, for example the real trailing Z, which then calls CloseFigure.
            while (i <= trace.Length) {
                char lettre = i < trace.Length ? trace[i] : 'Z';
                // A letter ends the previous command, whose collected numbers are applied first;
                // the initial ' ' matches no case in Appliquer.
                if (char.IsLetter(lettre)) {
                    Appliquer(chemin, ordre, nombres, ref courant);
                    nombres.Clear();
                    ordre = lettre;
                    i++;
                    continue;
                }
                int debut = i;
                while (i < trace.Length && (char.IsDigit(trace[i]) || trace[i] == '.' || trace[i] == '-')) i++;
                // InvariantCulture keeps the dot as the decimal separator whatever the user's
                // locale.
                if (i > debut) nombres.Add(float.Parse(trace.Substring(debut, i - debut), CultureInfo.InvariantCulture));
                else i++;
            }
            return chemin;
        }

        private static void Appliquer(GraphicsPath chemin, char ordre, List<float> n, ref PointF courant) {
            switch (ordre) {
                case 'M':
                    // Starts a new figure at the point without adding a segment; only the first
                    // pair is read.
                    chemin.StartFigure();
                    courant = new PointF(n[0], n[1]);
                    break;
                case 'L':
                    // Each coordinate pair adds a segment from the current point, and an odd
                    // leftover number is ignored.
                    for (int i = 0; i + 1 < n.Count; i += 2) {
                        PointF arrivee = new PointF(n[i], n[i + 1]);
                        chemin.AddLine(courant, arrivee);
                        courant = arrivee;
                    }
                    break;
                case 'C':
                    // Six numbers per curve: two control points and an end point, which becomes
                    // the current point.
                    for (int i = 0; i + 5 < n.Count; i += 6) {
                        PointF arrivee = new PointF(n[i + 4], n[i + 5]);
                        chemin.AddBezier(courant,
                                         new PointF(n[i], n[i + 1]),
                                         new PointF(n[i + 2], n[i + 3]),
                                         arrivee);
                        courant = arrivee;
                    }
                    break;
                case 'Z':
                    chemin.CloseFigure();
                    break;
            }
        }

        /// <summary>
        /// Shapes in paint order, each with a 0xRRGGBB colour and an absolute path in the subset
        /// that Lire reads.
        /// </summary>
        private static readonly Piece[] Pieces = {
            new Piece(0x7705BE, "M612 450.9L623.2 454.3C716.8 485.1 814.2 522.5 912.9 566.5L962.7 589.6L959.3 598.1C923.7 678.5 854 796.1 750 997.8L549.4 478C567.3 470.6 585.8 462.4 604.9 454L612 450.9Z"),
            new Piece(0xBE33FE, "M860.4 373.7C902.2 373.8 938.1 387.1 963.2 421.8C992 467.9 994.6 506.8 971 569.6L962.7 589.6L912.9 566.5C814.2 522.5 716.8 485.1 623.2 454.3L612 450.9L663 428.5C731.6 399.2 801.8 373.5 860.4 373.7Z"),
            new Piece(0x07967C, "M483 10.2L1000 207.7L517.8 429.7L515.9 429.2L478.5 378.5L474.7 327.5C467.3 206.1 469.6 72.9 480.9 13.9L483 10.2Z"),
            new Piece(0x53F9EF, "M430.7 0.6C446 0 461.3 2.3 475.7 7.4L480.4 9.6L480.3 9.2L483 10.2L480.9 13.9C469.6 72.9 467.3 206.1 474.7 327.5L478.5 378.5L339.8 190.4C305.7 144 310 81.1 347.1 40L365 23.8L396.7 7.1C407.8 3.2 419.2 1.1 430.7 0.6Z"),
            new Piece(0x34C649, "M195 86.5L468.2 456.7L364.2 507.8L321.5 508.4C298.6 508.2 274.9 507.4 250.7 506.1C178 502 110.8 493.2 55.3 481.4L33.6 476L34.9 456.5L38.9 444L37.5 443.7L195 86.5Z"),
            new Piece(0x670694, "M33.6 476L55.3 481.4C110.8 493.2 178 502 250.7 506.1C274.9 507.4 298.6 508.2 321.5 508.4L364.2 507.8L268.6 554.7L189.1 586.6C130.6 610.1 64.1 581.6 40.6 523.1C36.2 512.1 33.6 500.8 32.7 489.6L33.6 476Z"),
            new Piece(0x10C666, "M502.2 508.1L515.5 540.4L461.5 737.9L418.5 895.4L22.9 750.9L14.5 746.8C8.5 744 3.6 741.7 0 740.2L502.2 508.1Z"),
            new Piece(0x00E0A1, "M515.5 540.4L524.6 562.5C579.2 686.8 641.8 793.1 542.3 875.1C525.2 894.2 497.5 902.3 463.4 902.6L433.3 900.9L418.5 895.4L461.5 737.9L515.5 540.4Z"),
        };
    }
}
