using System;
using System.Windows.Forms;

namespace Pointeur.Natif
{
    /// <summary>Fenêtre native minimale, au-dessus de tout, ignorée de la souris et du clavier.</summary>
    internal sealed class FenetreSimple : NativeWindow, IDisposable
    {
        // Une fenêtre en couches sans attributs ne s'affiche pas : opaque, on lui donne une opacité pleine.
        public FenetreSimple(bool opaque)
        {
            CreateHandle(new CreateParams
            {
                Caption = "",
                Style = unchecked((int)Win.WS_POPUP),
                ExStyle = (int)(Win.WS_EX_LAYERED | Win.WS_EX_TOPMOST | Win.WS_EX_TRANSPARENT
                              | Win.WS_EX_TOOLWINDOW | Win.WS_EX_NOACTIVATE),
                X = 0, Y = 0, Width = 1, Height = 1
            });
            if (opaque)
                Win.SetLayeredWindowAttributes(Handle, 0, 255, Win.LWA_ALPHA);
        }

        public void Afficher() => Win.ShowWindow(Handle, Win.SW_SHOWNOACTIVATE);
        public void Masquer() => Win.ShowWindow(Handle, Win.SW_HIDE);

        public void Placer(int x, int y, int largeur, int hauteur) =>
            Win.SetWindowPos(Handle, IntPtr.Zero, x, y, largeur, hauteur, Win.SWP_NOACTIVATE | Win.SWP_NOZORDER);

        public void PasserDevant() =>
            Win.SetWindowPos(Handle, Win.HWND_TOPMOST, 0, 0, 0, 0, Win.SWP_NOSIZE | Win.SWP_NOMOVE | Win.SWP_NOACTIVATE);

        // Lâchée puis détruite : Mono ne sait détruire par DestroyHandle que la fenêtre d'un contrôle.
        public void Dispose()
        {
            IntPtr fenetre = Handle;
            ReleaseHandle();
            Win.DestroyWindow(fenetre);
        }
    }
}
