using System;
using Microsoft.Win32;

namespace Pointeur.Stockage
{
    /// <summary>
    /// Démarrage de l'application avec Windows : une entrée de la ruche Run de l'utilisateur.
    /// Par utilisateur, pas de la machine : aucun droit particulier requis. La valeur pointe sur
    /// l'exécutable actuel ; déplacer le dossier rend l'entrée caduque, elle se réécrit au lancement.
    /// L'entrée d'une version antérieure (ancien nom) est nettoyée au passage.
    /// </summary>
    internal static class DemarrageWindows
    {
        private const string Cle = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Nom = "Priraro Halo";          // programme actuel
        private const string NomPrecedent = "Pointeur";  // programme précédent, nettoyé au passage

        public static bool EstActif() => Lire(Nom) != null;

        /// <summary>Valeur de l'entrée de démarrage, null si absente ou illisible.</summary>
        private static string Lire(string nom)
        {
            try
            {
                using (RegistryKey cle = Registry.CurrentUser.OpenSubKey(Cle))
                {
                    // A value that is not a string also reads as null.
                    return cle?.GetValue(nom) as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool LignePrecedentePresente()
        {
            string valeur = Lire(NomPrecedent);
            if (valeur == null)
            {
                return false;
            }
            // L'entrée appartient-elle au précédent programme, sous l'un de ses deux noms d'exécutable ?
            return valeur.IndexOf("\\Priraro Pointeur.exe\"", StringComparison.OrdinalIgnoreCase) >= 0
                || valeur.IndexOf("\\Pointeur.exe\"", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Réécrit l'entrée si elle est active, pour que l'exécutable mémorisé pointe sur
        /// l'emplacement du jour. La ligne du précédent programme la fait aussi écrire quand
        /// on le remplace ou qu'il n'est plus installé.
        /// </summary>
        public static void Rafraichir(bool remplacement = false)
        {
            // Take over the old program's entry when replacing it or once it is uninstalled, even
            // if our own entry was off.
            if (EstActif() || (LignePrecedentePresente() && (remplacement || !Installation.PrecedentInstalle())))
            {
                // remplacer une installation du précédent programme crée l'entrée s'il n'y en avait pas
                Definir(true);
            }
        }

        public static void Definir(bool actif)
        {
            bool installe = Installation.EstInstalle();
            string cible = installe ? Installation.Programme : System.Windows.Forms.Application.ExecutablePath;
            // When not installed, the running executable starts with --direct.
            string option = installe ? "" : " --direct";
            try
            {
                using (RegistryKey cle = Registry.CurrentUser.CreateSubKey(Cle))
                {
                    if (cle == null)
                    {
                        return;
                    }
                    if (actif)
                    {
                        // The path is quoted so spaces in it do not split the command line.
                        cle.SetValue(Nom, "\"" + cible + "\"" + option);
                    }
                    else
                    {
                        // false: a missing value is not an error.
                        cle.DeleteValue(Nom, false);
                    }
                    // On disable, the old entry stays while the old program is still installed, so
                    // it keeps starting it.
                    if (LignePrecedentePresente() && (actif || !Installation.PrecedentInstalle()))
                    {
                        cle.DeleteValue(NomPrecedent, false);
                    }
                }
            }
            catch (Exception)
            {
                // poste verrouillé par la stratégie : rien, pas une fenêtre d'erreur à chaque ouverture
            }
        }
    }
}
