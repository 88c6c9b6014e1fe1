using System;
using System.Diagnostics;

namespace Pointeur.Natif
{
    /// <summary>
    /// Les fenêtres du bureau, trouvées par leur position : on parcourt les fenêtres de haut
    /// en bas plutôt que de demander la fenêtre au point.
    /// </summary>
    internal static class FenetresDuBureau
    {
        // Nos propres fenêtres (le calque) ne comptent pas.
        private static readonly uint NotreProcessus = (uint)Process.GetCurrentProcess().Id;

        /// <summary>La fenêtre visible du bureau qui occupe le point, hors la nôtre ; IntPtr.Zero sinon.</summary>
        public static IntPtr Sous(System.Drawing.Point ecran)
        {
            for (IntPtr h = Win.GetTopWindow(IntPtr.Zero); h != IntPtr.Zero; h = Win.GetWindow(h, Win.GW_HWNDNEXT))
            {
                if (!EstVisible(h)) continue;
                Win.GetWindowThreadProcessId(h, out uint processus);
                if (processus == NotreProcessus) continue;
                // Une fenêtre transparente à la souris, d'outil ou qui ne s'active pas ne compte pas.
                int style = Win.GetWindowLong(h, Win.GWL_EXSTYLE);
                if ((style & (Win.WS_EX_TRANSPARENT | Win.WS_EX_TOOLWINDOW | Win.WS_EX_NOACTIVATE)) != 0) continue;
                if (!Win.GetWindowRect(h, out Win.RECT r)) continue;
                if (ecran.X < r.Gauche || ecran.X >= r.Droite || ecran.Y < r.Haut || ecran.Y >= r.Bas) continue;
                return EstLeBureau(h) ? IntPtr.Zero : h;
            }
            return IntPtr.Zero;
        }

        /// <summary>Visible, pas réduite et pas masquée par le bureau virtuel.</summary>
        public static bool EstVisible(IntPtr fenetre) =>
            Win.IsWindowVisible(fenetre) && !Win.IsIconic(fenetre)
            // Une fenêtre masquée (cloaked) par DWM n'est pas vue ; si DWM ne répond pas, on la garde visible.
            && (Win.DwmGetWindowAttribute(fenetre, Win.DWMWA_CLOAKED, out int masque, sizeof(int)) != 0 || masque == 0);

        /// <summary>La fenêtre est-elle encore là ? Vérifié à l'instant de l'usage, pas à celui de la vue.</summary>
        public static bool Existe(IntPtr fenetre) => Win.IsWindow(fenetre);

        /// <summary>Le coin haut-gauche, VIVANT : une fenêtre mémorisée peut s'être déplacée.</summary>
        public static bool Coin(IntPtr fenetre, out System.Drawing.Point coin)
        {
            bool ok = Win.GetWindowRect(fenetre, out Win.RECT r);
            coin = ok ? new System.Drawing.Point(r.Gauche, r.Haut) : System.Drawing.Point.Empty;
            return ok;
        }

        /// <summary>Le fond du bureau ou la barre des tâches est-il la fenêtre du point ? Alors il n'y en a pas.</summary>
        private static bool EstLeBureau(IntPtr fenetre)
        {
            var nom = new System.Text.StringBuilder(64);
            Win.GetClassName(fenetre, nom, nom.Capacity);
            // Le fond du bureau est Progman ou WorkerW ; les barres des tâches comptent comme le bureau.
            string classe = nom.ToString();
            return classe == "Progman" || classe == "WorkerW"
                || classe == "Shell_TrayWnd" || classe == "Shell_SecondaryTrayWnd";
        }
    }
}
