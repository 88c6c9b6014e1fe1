using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using Pointeur.Natif;

namespace Pointeur.Entrees
{
    public enum BoutonSouris { Gauche, Droit, Molette }

    /// <summary>
    /// L'écoute de la souris dans toute la session (crochet bas niveau). Windows retire sans
    /// prévenir un crochet trop lent : la procédure ne fait que passer l'évènement au fil de
    /// l'interface et rend la main aussitôt.
    /// </summary>
    internal sealed class CrochetSouris : IDisposable
    {
        private readonly Win.HookProc _procedure; // gardée en vie : Windows l'appelle
        private readonly SynchronizationContext _fil;
        private IntPtr _crochet;
        private Point _derniere;

        public event Action<Point> Deplacement;
        public event Action<BoutonSouris, bool, Point> Bouton;

        public CrochetSouris()
        {
            // Events are raised on the thread that built the hook. When no context is current yet,
            // a Windows Forms context is made for this thread.
            _fil = SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
            _procedure = Procedure;
            // Starting from the current position means an early Surveiller call with the mouse
            // still finds no gap and reinstalls nothing.
            _derniere = Ecrans.PositionSouris();
            Installer();
        }

        /// <summary>
        /// False when SetWindowsHookEx returned zero, at construction or at the last reinstall.
        /// </summary>
        public bool Installe => _crochet != IntPtr.Zero;

        private void Installer()
        {
            // A thread id of 0 with this module's handle makes the hook cover the whole session
            // rather than one thread.
            _crochet = Win.SetWindowsHookEx(Win.WH_MOUSE_LL, _procedure,
                Marshal.GetHINSTANCE(typeof(CrochetSouris).Module), 0);
        }

        /// <summary>Si la souris n'est plus là où le crochet l'a vue passer, Windows l'a retiré : on le remet.</summary>
        public void Surveiller()
        {
            Point ici = Ecrans.PositionSouris();
            if (ici == _derniere) return;
            if (_crochet != IntPtr.Zero) Win.UnhookWindowsHookEx(_crochet);
            Installer();
            _derniere = ici;
            // Listeners get the position that was missed while the hook was gone, so they catch up
            // at once.
            Deplacement?.Invoke(ici);
        }

        private IntPtr Procedure(int code, IntPtr wParam, IntPtr lParam)
        {
            // Negative codes are only passed on, never read.
            if (code >= 0)
            {
                // lParam is only valid during this call, so the values are copied out before
                // posting.
                var infos = (Win.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Win.MSLLHOOKSTRUCT));
                var point = new Point(infos.pt.X, infos.pt.Y);
                int message = wParam.ToInt32();
                // The post is asynchronous, so the hook returns at once and the slow work runs
                // later on the interface thread.
                _fil.Post(_ => Traiter(message, point), null);
            }
            // Every event is passed on, so nothing is swallowed for other hooks or for the system.
            return Win.CallNextHookEx(_crochet, code, wParam, lParam);
        }

        private void Traiter(int message, Point point)
        {
            // Every message updates the last position, button messages included, so Surveiller
            // compares against the latest event seen.
            _derniere = point;
            switch (message)
            {
                case Win.WM_MOUSEMOVE: Deplacement?.Invoke(point); break;
                case Win.WM_LBUTTONDOWN: Bouton?.Invoke(BoutonSouris.Gauche, true, point); break;
                case Win.WM_LBUTTONUP: Bouton?.Invoke(BoutonSouris.Gauche, false, point); break;
                case Win.WM_RBUTTONDOWN: Bouton?.Invoke(BoutonSouris.Droit, true, point); break;
                case Win.WM_RBUTTONUP: Bouton?.Invoke(BoutonSouris.Droit, false, point); break;
                case Win.WM_MBUTTONDOWN: Bouton?.Invoke(BoutonSouris.Molette, true, point); break;
                case Win.WM_MBUTTONUP: Bouton?.Invoke(BoutonSouris.Molette, false, point); break;
            }
        }

        public void Dispose()
        {
            // A second call does nothing.
            if (_crochet == IntPtr.Zero) return;
            Win.UnhookWindowsHookEx(_crochet);
            _crochet = IntPtr.Zero;
        }
    }
}
