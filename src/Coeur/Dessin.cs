using System;
using System.Collections.Generic;
using System.Drawing;

namespace Pointeur.Coeur
{
    /// <summary>
    /// Le tracé d'un trait : un outil, une couleur, une épaisseur, les points
    /// posés depuis l'appui. La planche est la pile des traces.
    /// </summary>
    public sealed class Trace
    {
        public readonly List<Point> Points = new List<Point>();
        public OutilDessin Outil;
        public Color Couleur;
        public int Epaisseur;

        /// <summary>
        /// Ancre d'épinglage : 0 pour aucune. Les traces portant une même
        /// ancre se déplacent, se masquent ou se retirent ensemble.
        /// </summary>
        public long Ancre;

        /// <summary>
        /// Masquée sans être effacée.
        /// </summary>
        public bool Masque;

        public void Deplacer(int dx, int dy)
        {
            for (int i = 0; i < Points.Count; i++)
            {
                // Point is a struct and the list indexer returns a copy, so each entry is replaced
                // with a new value rather than changed in place.
                Points[i] = new Point(Points[i].X + dx, Points[i].Y + dy);
            }
        }

        /// <summary>
        /// Pose ou déplace le point de l'outil : crayon et gomme recueillent
        /// chaque point du mouvement, les autres n'en gardent que le premier
        /// et le dernier.
        /// </summary>
        public void Prolonger(Point point)
        {
            // The count test lets the first two points be added for any tool. After that, other
            // tools overwrite index 1, so they never hold more than two points.
            if (Outil == OutilDessin.Crayon || Outil == OutilDessin.Gomme || Points.Count < 2)
            {
                Points.Add(point);
            }
            else
            {
                Points[1] = point;
            }
        }

        /// <summary>
        /// La boîte des points, épaisseur comprise, pour ne reprendre que la
        /// zone touchée.
        /// </summary>
        public Rectangle Encombrement()
        {
            if (Points.Count == 0)
            {
                // No points means there is no area to repaint.
                return Rectangle.Empty;
            }

            int gauche = int.MaxValue, haut = int.MaxValue, droite = int.MinValue, bas = int.MinValue;
            foreach (var p in Points)
            {
                gauche = Math.Min(gauche, p.X);
                droite = Math.Max(droite, p.X);
                haut = Math.Min(haut, p.Y);
                bas = Math.Max(bas, p.Y);
            }

            // The margin grows with the thickness: at Epaisseur 5 it is 24 pixels on each side.
            int marge = Epaisseur * 4 + 4;
            // FromLTRB leaves the right and bottom edges outside, so the extra 1 keeps the last
            // column and row of points inside the box.
            return Rectangle.FromLTRB(gauche - marge, haut - marge, droite + marge + 1, bas + marge + 1);
        }
    }

    /// <summary>
    /// La pile des traits dans l'ordre du tracé.
    /// </summary>
    public sealed class Planche
    {
        private readonly List<Trace> _traces = new List<Trace>();

        /// <summary>
        /// This is the internal list itself. Changes made through it reach the pile directly and
        /// skip the filter in Ajouter.
        /// </summary>
        public IList<Trace> Traces
        {
            get { return _traces; }
        }

        public void Ajouter(Trace trace)
        {
            // Null traces and traces with no point are never stacked, so every kept trace has at
            // least one point.
            if (trace != null && trace.Points.Count > 0)
            {
                _traces.Add(trace);
            }
        }

        /// <summary>
        /// Removes the most recent trace whatever its anchor or hidden state. Returns false when
        /// the pile is empty.
        /// </summary>
        public bool Annuler()
        {
            if (_traces.Count == 0)
            {
                return false;
            }
            _traces.RemoveAt(_traces.Count - 1);
            return true;
        }

        public void ToutEffacer()
        {
            _traces.Clear();
        }

        /// <summary>
        /// Les ancres portées par au moins un trait, dans l'ordre des traits.
        /// </summary>
        public List<long> Ancres()
        {
            // Each anchor appears once, at the position of its first trace, and anchor 0 is never
            // listed.
            var ancres = new List<long>();
            foreach (var trace in _traces)
            {
                if (trace.Ancre != 0 && !ancres.Contains(trace.Ancre))
                {
                    ancres.Add(trace.Ancre);
                }
            }
            return ancres;
        }

        /// <summary>
        /// Déplace tous les traits d'une ancre.
        /// </summary>
        public bool DeplacerAncre(long ancre, int dx, int dy)
        {
            // A zero move or anchor 0 returns false even when matching traces exist.
            if (ancre == 0 || (dx == 0 && dy == 0))
            {
                return false;
            }

            bool trouve = false;
            foreach (var trace in _traces)
            {
                if (trace.Ancre == ancre)
                {
                    trace.Deplacer(dx, dy);
                    trouve = true;
                }
            }
            return trouve;
        }

        /// <summary>
        /// Masque ou rétablit tous les traits d'une ancre.
        /// </summary>
        public bool MasquerAncre(long ancre, bool masquer)
        {
            bool trouve = false;
            foreach (var trace in _traces)
            {
                // Only traces whose state actually changes count, so the result is false when
                // every matching trace was already in the requested state.
                if (trace.Ancre == ancre && trace.Masque != masquer)
                {
                    trace.Masque = masquer;
                    trouve = true;
                }
            }
            return trouve;
        }

        /// <summary>
        /// Retire tous les traits d'une ancre.
        /// </summary>
        public bool RetirerAncre(long ancre)
        {
            // Anchor 0 is refused before RemoveAll, so unpinned traces are never removed here.
            return ancre != 0 && _traces.RemoveAll(trace => trace.Ancre == ancre) > 0;
        }
    }
}
