using System.Drawing;

namespace Pointeur.Affichage {
    /// <summary>La police des titres dessinés, à la taille en pixels</summary>
    internal static class Polices {
        public static Font Creer(float taille) {
            // The size is in pixels, not points, so the caller applies the display scale. The
            // caller disposes the Font.
            return new Font("Segoe UI Semibold", taille, FontStyle.Regular, GraphicsUnit.Pixel);
        }
    }
}
