/*
 * Runs a full-desktop layered popup on which the user draws strokes with the mouse, keeps finished
 * strokes in a Planche, and pushes pixels to the desktop through a SurfaceCalque. Basculer
 * switches drawing mode on and off. The window and bitmaps are created on first use, made
 * click-through when drawing stops but strokes remain, and released once nothing is left. Finished
 * strokes are painted into _fond, while _toile is built over the surface's pixel buffer and
 * receives _fond plus the live stroke; only the changed rectangle is sent. A 30 ms timer moves,
 * hides or removes strokes anchored to other windows as those windows change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

using Pointeur.Coeur;
using Pointeur.Natif;

namespace Pointeur.Affichage {
    /// <summary>
    /// Le calque sur lequel on dessine : plein écran, posé par-dessus le bureau, transparent,
    /// posé par-dessus toutes les fenêtres et qui laisse passer la souris
    /// </summary>
    internal sealed class Ardoise : Form {
        // Presque transparent sans l'être tout à fait : un pixel d'alpha nul laisse passer la souris,
        // et le dessin à la souris serait avalé par le bureau en dessous
        static readonly Color Vide = Color.FromArgb(1, 0, 0, 0);

        /// <summary>
        /// Non-null exactly while the layer exists: Ouverte is derived from it, and Fermer sets it
        /// back to null after disposing the bitmaps.
        /// </summary>
        SurfaceCalque _surface;
        /// <summary>
        /// Wraps _surface.Points with a stride of Width*4, so drawing into it changes what
        /// _surface.Envoyer pushes; Fermer disposes it before _surface.
        /// </summary>
        Bitmap _toile;
        /// <summary>
        /// Holds only finished, visible strokes over the Vide background, and is the source copied
        /// back into _toile to erase the live stroke.
        /// </summary>
        Bitmap _fond;
        /// <summary>
        /// Virtual-screen bounds captured in Creer; bitmap sizes come from it, and every redraw
        /// rectangle is clipped to its size from a 0,0 origin.
        /// </summary>
        Rectangle _bureau;
        /// <summary>
        /// The stroke between mouse down and mouse up, null otherwise; while set, SuivreLesFenetres
        /// does nothing.
        /// </summary>
        Trace _enCours;
        /// <summary>
        /// Box drawn on the previous refresh, so the next refresh also repaints where the stroke
        /// used to reach, for example when a line's end moves back.
        /// </summary>
        Rectangle _dernierEncombrement;
        /// <summary>
        /// Couleur and Epaisseur are read from the settings only on the first Basculer; later
        /// changes made through the properties are kept.
        /// </summary>
        bool _regle;
        readonly Planche _planche = new Planche();
        double _echelle = 1d;
        /// <summary>
        /// Last known top-left corner of each anchor window, keyed by its handle as a long; each
        /// tick measures window movement against it.
        /// </summary>
        readonly Dictionary<long, Point> _coins = new Dictionary<long, Point>();
        /// <summary>
        /// A WinForms timer, so its ticks run on the UI thread alongside the mouse handlers;
        /// OnMouseUp starts it when an anchored stroke is added.
        /// </summary>
        readonly System.Windows.Forms.Timer _suivi = new System.Windows.Forms.Timer { Interval = 30 };

        public Ardoise() {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            Cursor = Cursors.Cross;
            TailleGomme = 30;
            SuitLaFenetre = true;
            _suivi.Tick += delegate { SuivreLesFenetres(); };
        }

        public OutilDessin Outil { get; set; }
        public Color Couleur { get; set; }
        public int Epaisseur { get; set; }
        public int TailleGomme { get; set; }
        public bool SuitLaFenetre { get; set; }

        public bool EnDessin { get; private set; }
        public bool Ouverte { get { return _surface != null; } }
        public bool ADesTraces { get { return _planche.Traces.Count > 0; } }

        public event Action Change;

        /// <summary>
        /// Replaces the style with a bare popup and adds the layered, no-activate, tool-window and
        /// topmost bits; WS_EX_TRANSPARENT is toggled later by LaisserPasserLaSouris.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                cp.Style = unchecked((int)Win.WS_POPUP);
                // TOPMOST : le dessin doit rester visible au-dessus des fenêtres que l'on entoure.
                cp.ExStyle |= Win.WS_EX_NOACTIVATE | Win.WS_EX_LAYERED | Win.WS_EX_TOOLWINDOW | Win.WS_EX_TOPMOST;
                return cp;
            }
        }

        /// <summary>
        /// Showing does not activate the window, matching WS_EX_NOACTIVATE, so focus stays with the
        /// window underneath.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Allume ou éteint le mode dessin. Le calque n'est créé que lorsqu'on dessine, et il est libéré
        /// une fois le tableau effacé : le dessin est un outil de cours, pas un programme qui tourne
        /// en permanence dans la mémoire.
        /// </summary>
        public void Basculer(bool dessiner, Reglages reglages, double echelle) {
            if (!_regle) {
                Couleur = reglages.DessinCouleur;
                Epaisseur = reglages.DessinEpaisseur;
                _regle = true;
            }

            SuitLaFenetre = reglages.DessinSuitFenetre;

            // Trace: dessiner=true, EnDessin=true and Ouverte=false carries on and recreates the
            // layer; dessiner=false with EnDessin=false returns whatever Ouverte is.
            if (dessiner == EnDessin && (Ouverte || !dessiner)) return;

            EnDessin = dessiner;
            // Drops any half-drawn stroke so that a later mouse move cannot extend it.
            _enCours = null;

            if (dessiner) {
                _echelle = echelle;
                if (!Ouverte) Creer();
                // While drawing, the window must receive the mouse, so the transparent bit is
                // cleared.
                LaisserPasserLaSouris(false);
            } else if (Ouverte) {
                // Leaving the mode with strokes on screen keeps them visible but lets clicks reach
                // the windows below; with no strokes, the layer is released.
                if (ADesTraces) LaisserPasserLaSouris(true);
                else Fermer();
            }
            Signaler();
        }

        /// <summary>Le dessin reste visible quand on sort du mode</summary>
        public void PasserDevant() {
            // Reasserts topmost order without moving, resizing or activating, and does nothing
            // when no layer exists.
            if (Ouverte)
                Win.SetWindowPos(Handle, Win.HWND_TOPMOST, 0, 0, 0, 0,
                                 Win.SWP_NOMOVE | Win.SWP_NOSIZE | Win.SWP_NOACTIVATE);
        }

        public void Annuler() {
            // Stops when there is no layer or when Planche reports that nothing was undone.
            if (!Ouverte || !_planche.Annuler()) return;
            ToutRedessiner();
            // Undo may have removed the last stroke; if drawing mode is off, the layer is then
            // closed.
            FermerSiInutile();
            Signaler();
        }

        public void ToutEffacer() {
            if (!Ouverte) return;
            // Clearing while out of drawing mode therefore also releases the layer through
            // FermerSiInutile.
            _planche.ToutEffacer();
            ToutRedessiner();
            FermerSiInutile();
            Signaler();
        }

        // ----------------------------------------------------------------- le calque

        void Creer() {
            // VirtualScreen spans all monitors and can have a negative origin, for example when a
            // monitor sits left of the primary; the bitmaps keep the same size with 0-based
            // coordinates.
            _bureau = SystemInformation.VirtualScreen;
            _surface = new SurfaceCalque(Handle, _bureau);
            // 32-bit pixels give 4 bytes per row pixel, so a 3840-pixel-wide desktop has a stride
            // of 15360.
            _toile = new Bitmap(_bureau.Width, _bureau.Height, _bureau.Width * 4,
                                PixelFormat.Format32bppPArgb, _surface.Points);
            // Same premultiplied format as _toile, so SourceCopy moves pixels between them without
            // conversion.
            _fond = new Bitmap(_bureau.Width, _bureau.Height, PixelFormat.Format32bppPArgb);
            // Fills _fond with Vide and pushes the whole bitmap once, before the window is shown.
            ToutRedessiner();
            Win.ShowWindow(Handle, Win.SW_SHOWNOACTIVATE);
        }

        void Fermer() {
            if (!Ouverte) return;
            // Hides the window first, then stops tracking and forgets every stroke before
            // releasing the bitmaps; the Ouverte checks elsewhere keep them from being used
            // afterwards.
            Win.ShowWindow(Handle, Win.SW_HIDE);
            _suivi.Stop();
            _coins.Clear();
            _planche.ToutEffacer();
            _enCours = null;
            _toile.Dispose();
            _fond.Dispose();
            _surface.Dispose();
            _surface = null;
        }

        /// <summary>
        /// Le dessin ne sert qu'à une démonstration le temps qu'elle dure : quand le mode est éteint
        /// et qu'il n'y a plus rien à montrer, le calque est libéré et la mémoire rendue.
        /// </summary>
        void FermerSiInutile() {
            if (!EnDessin && !ADesTraces) Fermer();
        }

        void LaisserPasserLaSouris(bool laisser) {
            // Reads the current extended style and flips only WS_EX_TRANSPARENT, keeping the bits
            // set in CreateParams.
            int style = Win.GetWindowLong(Handle, Win.GWL_EXSTYLE);
            style = laisser ? style | Win.WS_EX_TRANSPARENT : style & ~Win.WS_EX_TRANSPARENT;
            Win.SetWindowLong(Handle, Win.GWL_EXSTYLE, style);
        }

        void Signaler() { if (Change != null) Change(); }

        // ----------------------------------------------------------------- le tracé à la souris

        protected override void OnMouseDown(MouseEventArgs e) {
            // Only the left button starts a stroke, and only in drawing mode.
            if (!EnDessin || e.Button != MouseButtons.Left) return;

            // Eraser strokes use TailleGomme and other tools use Epaisseur, both converted to
            // pixels with the display scale.
            bool gomme = Outil == OutilDessin.Gomme;
            _enCours = new Trace {
                Outil = Outil,
                Couleur = Couleur,
                Epaisseur = Calculs.EnPixels(gomme ? TailleGomme : Epaisseur, _echelle)
            };

            // Anchoring needs screen coordinates to find the window under the cursor, while the
            // stroke points stay in client coordinates.
            if (SuitLaFenetre) Accrocher(_enCours, PointToScreen(e.Location));

            _enCours.Prolonger(e.Location);
            // Empty, so the first refresh repaints only the new stroke's box.
            _dernierEncombrement = Rectangle.Empty;
            AfficherEnCours();
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            if (_enCours == null) return;
            _enCours.Prolonger(e.Location);
            AfficherEnCours();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            if (_enCours == null || e.Button != MouseButtons.Left) return;

            // Read before adding, so listeners are notified only when the first stroke appears.
            bool premier = !ADesTraces;

            _planche.Ajouter(_enCours);
            // A zero Ancre means no window was found; only anchored strokes need the tracking
            // timer.
            if (_enCours.Ancre != 0) _suivi.Start();

            // Le trait quitte le calque de travail pour être gardé
            using (Graphics g = Graphics.FromImage(_fond)) Tracer(g, _enCours);
            // The union covers both the last live drawing and the final stroke; Recopier replaces
            // that area of _toile with _fond, which now holds the stroke.
            Rectangle zone = Rectangle.Union(_dernierEncombrement, _enCours.Encombrement());
            _enCours = null;
            Recopier(zone);

            if (premier) Signaler();
        }

        /// <summary>
        /// Redessine à partir du fond gardé, là où le trait a pu passer, puis ne renvoie que cette
        /// zone au bureau : le temps de l'affichage est proportionnel au trait, pas à l'écran.
        /// </summary>
        void AfficherEnCours() {
            Rectangle encombrement = _enCours.Encombrement();
            // The first refresh uses the current box alone; later ones union with the previous
            // box, so a previous (10,10,50,50) and a current (10,10,20,20) repaint (10,10,50,50).
            Rectangle zone = Rectangle.Union(_dernierEncombrement.IsEmpty ? encombrement : _dernierEncombrement, encombrement);
            // Clipped to the bitmap; a stroke lying wholly outside it gives an empty zone, and
            // nothing is drawn.
            zone.Intersect(new Rectangle(Point.Empty, _bureau.Size));

            if (zone.IsEmpty) return;

            using (Graphics g = Graphics.FromImage(_toile)) {
                g.SetClip(zone);
                // SourceCopy restores _fond's pixels exactly, low alpha included, instead of
                // blending them over the old live stroke.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(_fond, zone, zone, GraphicsUnit.Pixel);
                g.CompositingMode = CompositingMode.SourceOver;
                Tracer(g, _enCours);
            }

            _surface.Envoyer(zone);
            // Stores the stroke's own box, not the union, for the next comparison.
            _dernierEncombrement = encombrement;
        }

        void Recopier(Rectangle zone) {
            zone.Intersect(new Rectangle(Point.Empty, _bureau.Size));
            if (zone.IsEmpty) return;

            using (Graphics g = Graphics.FromImage(_toile)) {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(_fond, zone, zone, GraphicsUnit.Pixel);
            }
            _surface.Envoyer(zone);
        }

        void ToutRedessiner() {
            using (Graphics g = Graphics.FromImage(_fond)) {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.Clear(Vide);
                g.CompositingMode = CompositingMode.SourceOver;
                // Strokes hidden because their window is invisible are skipped but stay in the
                // Planche.
                foreach (Trace trace in _planche.Traces)
                    if (!trace.Masque) Tracer(g, trace);
            }
            Recopier(new Rectangle(Point.Empty, _bureau.Size));
        }

        void Accrocher(Trace trace, Point ecran) {
            IntPtr fenetre = FenetresDuBureau.Sous(ecran);
            // With no window found, or no readable corner, Ancre is left unset and the stroke will
            // not follow anything.
            if (fenetre == IntPtr.Zero) return;

            Point coin;
            if (!FenetresDuBureau.Coin(fenetre, out coin)) return;

            trace.Ancre = fenetre.ToInt64();
            // An existing corner is kept while other strokes still use this handle, because their
            // offsets are measured from it; an entry with no stroke behind it is replaced.
            if (!_coins.ContainsKey(trace.Ancre) || !_planche.Ancres().Contains(trace.Ancre))
                _coins[trace.Ancre] = coin;
        }

        void SuivreLesFenetres() {
            // Skipped while a stroke is being drawn, so strokes never move under the mouse.
            if (!Ouverte || _enCours != null) return;

            List<long> ancres = _planche.Ancres();
            // With no anchored strokes left, the timer stops and the corners are dropped.
            if (ancres.Count == 0) { _suivi.Stop(); _coins.Clear(); return; }

            bool bouge = false;
            bool detruit = false;

            foreach (long ancre in ancres) {
                IntPtr fenetre = new IntPtr(ancre);

                if (!FenetresDuBureau.Existe(fenetre)) {
                    // A destroyed window takes its strokes with it; detruit records whether any
                    // were removed.
                    detruit |= _planche.RetirerAncre(ancre);
                    _coins.Remove(ancre);
                    continue;
                }

                bool visible = FenetresDuBureau.EstVisible(fenetre);
                // Strokes are hidden rather than removed while their window is invisible; the
                // result says whether any changed.
                bouge |= _planche.MasquerAncre(ancre, !visible);

                Point coin;
                Point precedent;
                if (!visible || !FenetresDuBureau.Coin(fenetre, out coin)
                             || !_coins.TryGetValue(ancre, out precedent)) continue;

                // Moves the strokes by the corner's offset since the last tick: a corner going
                // from (100,100) to (130,90) shifts them by (30,-10).
                bouge |= _planche.DeplacerAncre(ancre, coin.X - precedent.X, coin.Y - precedent.Y);
                _coins[ancre] = coin;
            }

            if (!bouge && !detruit) return;

            ToutRedessiner();
            // Removing strokes can empty the board, which may close the layer and changes what
            // listeners see.
            if (detruit) {
                FermerSiInutile();
                Signaler();
            }
        }

        // ----------------------------------------------------------------- le dessin

        /// <summary>Un même code de dessin sert à l'écran et à la page imprimée</summary>
        internal static void Tracer(Graphics g, Trace trace) {
            // A stroke with no points draws nothing; every branch below reads Points[0].
            if (trace.Points.Count == 0) return;

            if (trace.Outil == OutilDessin.Gomme) {
                Gommer(g, trace);
                return;
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Line, arrow, rectangle and ellipse use only the first and last points, while the
            // pencil uses every point.
            Point debut = trace.Points[0];
            Point fin = trace.Points[trace.Points.Count - 1];

            using (Pen stylo = new Pen(trace.Couleur, trace.Epaisseur) {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            using (SolidBrush pinceau = new SolidBrush(trace.Couleur)) {
                switch (trace.Outil) {
                    case OutilDessin.Crayon:
                        // A single pencil click becomes a filled dot of the pen width centred on
                        // the point, since DrawLines needs at least two points.
                        if (trace.Points.Count == 1)
                            g.FillEllipse(pinceau, debut.X - trace.Epaisseur / 2f, debut.Y - trace.Epaisseur / 2f,
                                          trace.Epaisseur, trace.Epaisseur);
                        else g.DrawLines(stylo, trace.Points.ToArray());
                        break;
                    case OutilDessin.Ligne:
                        g.DrawLine(stylo, debut, fin);
                        break;
                    case OutilDessin.Fleche:
                        // The head is 3.5 times the pen width, for example 14 for a width of 4;
                        // nothing is drawn unless three head points come back.
                        PointF[] pointe = GeometrieDessin.PointeDeFleche(debut, fin, trace.Epaisseur * 3.5f);
                        if (pointe.Length == 3) {
                            // La hampe va jusqu'au raccord de la pointe : elle ne dépasse pas dans le triangle
                            PointF raccord = new PointF((pointe[1].X + pointe[2].X) / 2f, (pointe[1].Y + pointe[2].Y) / 2f);
                            g.DrawLine(stylo, debut, raccord);
                            g.FillPolygon(pinceau, pointe);
                        }
                        break;
                    case OutilDessin.Rectangle:
                        g.DrawRectangle(stylo, GeometrieDessin.Cadre(debut, fin));
                        break;
                    case OutilDessin.Ellipse:
                        g.DrawEllipse(stylo, GeometrieDessin.Cadre(debut, fin));
                        break;
                }
            }
        }

        static void Gommer(Graphics g, Trace trace) {
            // Writes Vide with SourceCopy, replacing pixels rather than painting over them, and
            // without antialiasing, so edges get no partial alpha; the caller's compositing mode
            // is restored at the end.
            CompositingMode mode = g.CompositingMode;
            g.CompositingMode = CompositingMode.SourceCopy;
            g.SmoothingMode = SmoothingMode.None;

            using (Pen stylo = new Pen(Vide, trace.Epaisseur) {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            }) {
                using (SolidBrush pinceau = new SolidBrush(Vide)) {
                    Point p = trace.Points[0];
                    // A dot at the first point covers a single click, and lines are added only for
                    // two or more points.
                    g.FillEllipse(pinceau, p.X - trace.Epaisseur / 2f, p.Y - trace.Epaisseur / 2f,
                                  trace.Epaisseur, trace.Epaisseur);
                    if (trace.Points.Count > 1) g.DrawLines(stylo, trace.Points.ToArray());
                }
            }
            g.CompositingMode = mode;
        }

        protected override void Dispose(bool disposing) {
            // Releases the layer's bitmaps and surface together with the form.
            if (disposing) Fermer();
            base.Dispose(disposing);
        }
    }
}
