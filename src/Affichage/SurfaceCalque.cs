using System;
using System.Drawing;

using Pointeur.Natif;

namespace Pointeur.Affichage {
    /// <summary>
    /// La mémoire d'image d'un calque plein écran : une DIB 32 bits prémultipliée, de haut en bas,
    /// dans un DC mémoire, qu'on envoie à la fenêtre en ne désignant que la zone qui a changé.
    /// </summary>
    internal sealed class SurfaceCalque : IDisposable {
        readonly IntPtr _fenetre;
        readonly Rectangle _bureau;
        IntPtr _dc, _image, _ancien;

        public IntPtr Points { get; private set; }

        public SurfaceCalque(IntPtr fenetre, Rectangle bureau) {
            _fenetre = fenetre;
            _bureau = bureau;
            Win.BITMAPINFOHEADER entete = new Win.BITMAPINFOHEADER {
                biSize = 40, biWidth = bureau.Width, biHeight = -bureau.Height, // négatif : de haut en bas
                biPlanes = 1, biBitCount = 32
            };
            IntPtr ecran = Win.GetDC(IntPtr.Zero);
            _dc = Win.CreateCompatibleDC(ecran);
            // The screen DC only serves as a model for the memory DC and is released at once.
            Win.ReleaseDC(IntPtr.Zero, ecran);
            IntPtr points;
            _image = Win.CreateDIBSection(_dc, ref entete, 0, out points, IntPtr.Zero, 0);
            // A constructor that throws leaves no object to dispose, so the DC is freed here.
            if (_image == IntPtr.Zero) {
                Win.DeleteDC(_dc);
                throw new OutOfMemoryException("Pas de mémoire d'image pour le calque");
            }
            Points = points;
            // The previous object is kept so it can be selected back before the DIB is deleted.
            _ancien = Win.SelectObject(_dc, _image);
        }

        /// <summary>Met la fenêtre à jour ; seule la zone donnée (coordonnées du calque) a changé</summary>
        public unsafe void Envoyer(Rectangle zone) {
            Win.POINT position = new Win.POINT(_bureau.X, _bureau.Y);
            Win.SIZE taille = new Win.SIZE(_bureau.Width, _bureau.Height);
            Win.POINT source = new Win.POINT(0, 0);
            Win.BLENDFUNCTION fusion = new Win.BLENDFUNCTION {
                BlendOp = Win.AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = Win.AC_SRC_ALPHA
            };
            // The dirty rectangle is in layer coordinates. Only that part is copied to the window.
            Win.RECT sale = new Win.RECT(zone.Left, zone.Top, zone.Right, zone.Bottom);
            Win.UPDATELAYEREDWINDOWINFO info = new Win.UPDATELAYEREDWINDOWINFO {
                cbSize = sizeof(Win.UPDATELAYEREDWINDOWINFO),
                pptDst = (IntPtr)(&position), psize = (IntPtr)(&taille), hdcSrc = _dc,
                pptSrc = (IntPtr)(&source), pblend = (IntPtr)(&fusion), dwFlags = Win.ULW_ALPHA,
                prcDirty = (IntPtr)(&sale)
            };
            Win.UpdateLayeredWindowIndirect(_fenetre, ref info);
        }

        public void Dispose() {
            // A second call does nothing.
            if (_dc == IntPtr.Zero) return;
            Win.SelectObject(_dc, _ancien);
            Win.DeleteObject(_image);
            Win.DeleteDC(_dc);
            _dc = _image = IntPtr.Zero;
            Points = IntPtr.Zero;
        }
    }
}
