/*
 * Shows a bitmap with per-pixel alpha in a borderless, always-on-top layered window that passes
 * mouse and keyboard input through. DefinirImage copies the bitmap into a GDI bitmap selected into
 * a memory DC, and that DC is kept between calls. Presenter then pushes it to the screen with
 * UpdateLayeredWindow, using the stored position, size and opacity. Placer shows the window on its
 * first call and only moves it afterwards. DefinirImage and DefinirOpacite repaint only while the
 * window is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Pointeur.Natif
{
    /// <summary>Fenêtre sans bordure, transparente par pixel (PNG à canal alpha), au-dessus de tout, ignorée de la souris et du clavier.</summary>
    internal class FenetreCalque : Form
    {
        /// <summary>
        /// The memory DC, the GDI bitmap selected into it, and the object that bitmap displaced;
        /// they are all zero while no image is loaded.
        /// </summary>
        private IntPtr _dcMemoire, _image, _ancienObjet;
        private Size _taille;
        private Point _position;
        private bool _affichee;
        private byte _opacite = 255;

        public FenetreCalque()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Ce calque se place au pixel : aucune mise à l'échelle automatique.
            AutoScaleMode = AutoScaleMode.None;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // The style is assigned rather than OR-ed, so every base style bit is replaced by
                // WS_POPUP alone.
                p.Style = unchecked((int)Win.WS_POPUP); // style défini alors que la fenêtre n'existe pas encore
                p.ExStyle |= (int)(Win.WS_EX_LAYERED | Win.WS_EX_TOPMOST | Win.WS_EX_TRANSPARENT
                                 | Win.WS_EX_TOOLWINDOW | Win.WS_EX_NOACTIVATE);
                return p;
            }
        }

        protected override bool ShowWithoutActivation => true;

        public Size TailleImage => _taille;
        public bool Affichee => _affichee;
        public IntPtr Poignee => Handle;

        public void DefinirImage(Bitmap image)
        {
            DefinirImage(image, _position);
        }

        public void DefinirImage(Bitmap image, Point position)
        {
            _position = position;
            LibererImage();
            IntPtr dc = Win.GetDC(IntPtr.Zero);
            _dcMemoire = Win.CreateCompatibleDC(dc);
            Win.ReleaseDC(IntPtr.Zero, dc);
            _image = image.GetHbitmap(Color.FromArgb(0));
            // SelectObject returns the previously selected object, and it is kept so that
            // LibererImage can select it back before deleting the bitmap.
            _ancienObjet = Win.SelectObject(_dcMemoire, _image);
            _taille = image.Size;
            if (_affichee)
                Presenter();
        }

        public void Placer(int x, int y)
        {
            _position = new Point(x, y);
            if (!_affichee)
            {
                // The content is pushed before ShowWindow, so the layered window already has its
                // image and position when it first appears.
                Presenter();
                Win.ShowWindow(Handle, Win.SW_SHOWNOACTIVATE);
                _affichee = true;
            }
            else
                Win.SetWindowPos(Handle, IntPtr.Zero, x, y, 0, 0,
                    Win.SWP_NOSIZE | Win.SWP_NOACTIVATE | Win.SWP_NOZORDER);
        }

        public void DefinirOpacite(byte opacite)
        {
            // This skips a repaint when nothing changes; the field starts at 255, so a first call
            // with 255 does nothing.
            if (opacite == _opacite) return;
            _opacite = opacite;
            if (_affichee) Presenter();
        }

        public void Masquer()
        {
            if (!_affichee) return;
            Win.ShowWindow(Handle, Win.SW_HIDE);
            _affichee = false;
        }

        public void PasserDevant()
        {
            if (_affichee)
                Win.SetWindowPos(Handle, Win.HWND_TOPMOST, 0, 0, 0, 0,
                    Win.SWP_NOSIZE | Win.SWP_NOMOVE | Win.SWP_NOACTIVATE);
        }

        private void Presenter()
        {
            // Without a loaded image there is nothing to blit, so Placer would show the window
            // empty.
            if (_dcMemoire == IntPtr.Zero) return;
            Win.POINT position = new Win.POINT(_position.X, _position.Y);
            Win.SIZE taille = new Win.SIZE(_taille.Width, _taille.Height);
            Win.POINT source = new Win.POINT(0, 0);
            Win.BLENDFUNCTION fusion = new Win.BLENDFUNCTION
            {
                BlendOp = Win.AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = _opacite,
                AlphaFormat = Win.AC_SRC_ALPHA
            };
            // AC_SRC_ALPHA combines each pixel's alpha with SourceConstantAlpha, so an opacity of
            // 128 halves every pixel's alpha.
            Win.UpdateLayeredWindow(Handle, IntPtr.Zero, ref position, ref taille, _dcMemoire, ref source,
                0, ref fusion, Win.ULW_ALPHA);
        }

        private void LibererImage()
        {
            if (_dcMemoire == IntPtr.Zero) return;
            // The original object is reselected first, because a bitmap still selected into a DC
            // cannot be deleted.
            Win.SelectObject(_dcMemoire, _ancienObjet);
            Win.DeleteObject(_image);
            Win.DeleteDC(_dcMemoire);
            _dcMemoire = _image = _ancienObjet = IntPtr.Zero;
        }

        protected override void Dispose(bool disposing)
        {
            // The GDI handles are unmanaged, so they are released whatever the value of disposing.
            LibererImage();
            base.Dispose(disposing);
        }
    }
}
