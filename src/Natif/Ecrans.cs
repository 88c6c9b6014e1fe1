using System;
using System.Drawing;
using System.Windows.Forms;
using Pointeur.Coeur;

namespace Pointeur.Natif
{
    /// <summary>Échelle de chaque écran et position du curseur, en pixels.</summary>
    internal static class Ecrans
    {
        // Mémoire par fil d'exécution : chaque fil garde le dernier écran vu, son échelle,
        // et la version de la liste des écrans avec laquelle elle a été prise.
        [ThreadStatic] private static IntPtr _dernierEcran;
        [ThreadStatic] private static double _derniereEchelle;
        // La version des écrans à laquelle la mémoire se rapporte : elle change lorsqu'un écran
        // se débranche ou se branche. Locale au fil.
        [ThreadStatic] private static int _versionVue;
        // Partagée : lue par tous les fils.
        private static volatile int _version;

        public static double EchelleAu(Point point)
        {
            IntPtr moniteur = Win.MonitorFromPoint(
                new Win.POINT(point.X, point.Y), Win.MONITOR_DEFAULTTONEAREST);
            // The cache holds only while the monitor, the version and a positive scale all match.
            // A thread's first call finds the scale at zero, so it always reads it.
            if (moniteur == _dernierEcran && _derniereEchelle > 0 && _versionVue == _version)
                return _derniereEchelle;
            // The version is taken before reading, so an Oublier call during the read leaves this
            // result stale for the next call.
            _versionVue = _version;
            double echelle = 1.0;
            // shcore.dll n'existe pas sur tous les Windows en service : sans la fonction, on retient
            // 100 %, et on le garde en mémoire comme une échelle lue.
            try
            {
                if (Win.GetDpiForMonitor(moniteur, Win.MDT_EFFECTIVE_DPI, out uint x, out _) == 0)
                    echelle = Calculs.Echelle((int)x);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            _dernierEcran = moniteur;
            _derniereEchelle = echelle;
            return echelle;
        }

        /// <summary>À appeler quand un écran se débranche ou se branche : sinon on croit encore à sa vieille dimension.</summary>
        public static void Oublier()
        {
            // Every thread compares this value against its own copy, so one increment invalidates
            // every thread's cache at its next call.
            _version++;
        }

        /// <summary>Position du curseur, en pixels de l'écran.</summary>
        public static Point PositionSouris()
        {
            Win.GetCursorPos(out Win.POINT p);
            return new Point(p.X, p.Y);
        }
    }
}
