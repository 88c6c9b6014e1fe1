using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Pointeur.Stockage
{
    /// <summary>Installation, mise à jour et désinstallation de l'usager (par session, sans droits administrateur).</summary>
    internal static class Installation
    {
        public const string Nom = "Priraro Halo";
        public const string NomDossier = "Priraro-Halo";
        private const string CleDesinstallation =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Priraro-Halo";
        private const string CleUneFois = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string NomNettoyage = "PriraroHaloNettoyage";

        // Le produit a porté un autre nom : son dossier et sa clé de désinstallation, à ce nom.
        // Le programme nouveau les efface après avoir repris ses réglages dans ApplicationData.
        public const string NomDossierPrecedent = "Pointeur-Priraro";
        private const string CleDesinstallationPrecedente =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Pointeur";
        // Les noms qu'a portés le programme avant le changement de nom.
        private static readonly string[] NomsPrecedents = { "Priraro Pointeur", "Pointeur" };
        private const string NomNettoyagePrecedent = "PointeurNettoyage";

        public const string OptionDesinstaller = "--desinstaller";
        public const string OptionDirect = "--direct";            // ne pas installer, lancer directement

        public static string Dossier => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", NomDossier);

        public static string Programme => Path.Combine(Dossier, Nom + ".exe");

        public static string DossierPrecedent => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", NomDossierPrecedent);
        private static string AncienProgramme => Path.Combine(Dossier, Nom + ".ancien.exe");
        private static string NouveauProgramme => Path.Combine(Dossier, Nom + ".nouveau.exe");

        /// <summary>True si un dossier pointe bien sous le dossier d'applications prévu (pas un lien).</summary>
        internal static bool DossierSur(string dossier, Environment.SpecialFolder parent,
            string nomAttendu = NomDossier)
        {
            string racine = Environment.GetFolderPath(parent);
            if (string.IsNullOrEmpty(racine) || string.IsNullOrEmpty(dossier)
                || !Path.IsPathRooted(racine) || !Path.IsPathRooted(dossier))
                return false; // un dossier absent ou mal indiqué ne mérite jamais confiance
            // The trailing separator is trimmed so GetFileName returns the last folder name rather
            // than an empty string.
            string d = Path.GetFullPath(dossier).TrimEnd(Path.DirectorySeparatorChar);
            // The separator is appended to the root so a sibling such as "Roaming2" cannot pass as
            // lying under "Roaming".
            string r = Path.GetFullPath(racine).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Any depth below the root is accepted, as long as the last segment matches the
            // expected name.
            if (!d.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFileName(d), nomAttendu, StringComparison.OrdinalIgnoreCase))
                return false;
            // Un lien peut se cacher à l'endroit attendu : on le croirait chez soi alors qu'il
            // désignerait autre chose, que l'on effacerait à la désinstallation.
            try { return !Directory.Exists(d) || (File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0; }
            catch (Exception) { return false; }
        }

        public static string Raccourci => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), Nom + ".lnk");

        public static bool EstInstalle()
        {
            try
            {
                // Both the uninstall key and the installed exe are required. A key left without
                // its program does not count.
                using (RegistryKey cle = Registry.CurrentUser.OpenSubKey(CleDesinstallation))
                    return cle != null && File.Exists(Programme);
            }
            catch (Exception) { return false; }
        }

        public static string VersionInstallee()
        {
            try
            {
                using (RegistryKey cle = Registry.CurrentUser.OpenSubKey(CleDesinstallation))
                    return cle?.GetValue("DisplayVersion") as string;
            }
            catch (Exception) { return null; }
        }

        /// <summary>True si l'usager a d'abord connu le produit sous son ancien nom.</summary>
        public static bool PrecedentInstalle()
        {
            try
            {
                using (RegistryKey cle = Registry.CurrentUser.OpenSubKey(CleDesinstallationPrecedente))
                {
                    if (cle == null) return false;
                    // The previous product counts as installed only if its uninstall key exists
                    // and an exe under one of the previous names is still present.
                    foreach (string nom in NomsPrecedents)
                        if (File.Exists(Path.Combine(DossierPrecedent, nom + ".exe")))
                            return true;
                    return false;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>Le programme lancé est déjà celui installé ? (sinon : première ouverture après un téléchargement)</summary>
        public static bool EstLeProgrammeInstalle(string fichier)
        {
            // FullPath : un simple « ..\Priraro-Halo\Priraro Halo.exe » dirait oui alors que ce n'est pas lui.
            return string.Equals(Path.GetFullPath(fichier), Path.GetFullPath(Programme),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Copie le programme dans le dossier utilisateur, crée le raccourci et l'entrée de Windows.</summary>
        public static string Installer(string source, string version)
        {
            if (!DossierSur(Dossier, Environment.SpecialFolder.LocalApplicationData))
                return "Windows n'a pas indiqué votre dossier d'applications : rien n'a été installé.";
            try
            {
                // Une désinstallation précédente a pu programmer un nettoyage du dossier : on le retire.
                using (RegistryKey unefois = Registry.CurrentUser.OpenSubKey(CleUneFois, true))
                    unefois?.DeleteValue(NomNettoyage, false);
                Directory.CreateDirectory(Dossier);
                // When the installed exe itself is running, copying it onto itself is skipped.
                // Only the shortcut and registry entry are refreshed.
                if (!EstLeProgrammeInstalle(source))
                    Remplacer(source);
                CreerRaccourci();

                using (RegistryKey cle = Registry.CurrentUser.CreateSubKey(CleDesinstallation))
                {
                    cle.SetValue("DisplayName", Nom);
                    cle.SetValue("DisplayVersion", version);
                    cle.SetValue("Publisher", "Priraro Formations");
                    cle.SetValue("DisplayIcon", Programme);
                    cle.SetValue("InstallLocation", Dossier);
                    // The path is quoted because the exe name contains a space.
                    cle.SetValue("UninstallString", "\"" + Programme + "\" " + OptionDesinstaller);
                    cle.SetValue("URLInfoAbout", "https://www.editeur.example");
                    // The size is in kilobytes: for example, 2,500,000 bytes gives 2441.
                    cle.SetValue("EstimatedSize", (int)(new FileInfo(Programme).Length / 1024), RegistryValueKind.DWord);
                    cle.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    cle.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
                // The previous name is removed only after the new uninstall entry exists, so the
                // product is always listed under one name or the other.
                RetirerLePrecedent();
                DemarrageWindows.Rafraichir(true);
                return null;
            }
            catch (Exception exc) { return exc.Message; }
        }

        /// <summary>
        /// A running exe can be renamed but not overwritten. The current one is moved aside to
        /// ".ancien" and the copy takes its name. RetirerAncien deletes ".ancien" once it is no
        /// longer in use.
        /// </summary>
        private static void Remplacer(string source)
        {
            RetirerAncien();
            // Une copie d'une mise à jour interrompue a pu rester à côté : on la retire avant de copier.
            if (File.Exists(NouveauProgramme))
                File.Delete(NouveauProgramme);
            File.Copy(source, NouveauProgramme);
            bool mis = false;
            try
            {
                if (File.Exists(Programme))
                {
                    // RetirerAncien has just tried to delete it, so if it is still there, the old
                    // version is taken to be still running.
                    if (File.Exists(AncienProgramme))
                        throw new IOException("L'ancienne version est encore ouverte. Quittez Priraro Halo, puis recommencez.");
                    File.Move(Programme, AncienProgramme);
                    mis = true;
                }
                File.Move(NouveauProgramme, Programme);
            }
            catch (Exception)
            {
                // Rollback: the old exe is restored only if it was moved aside and the new one
                // never took its place.
                if (mis && !File.Exists(Programme))
                    File.Move(AncienProgramme, Programme);
                if (File.Exists(NouveauProgramme))
                    File.Delete(NouveauProgramme);
                throw;
            }
        }

        /// <summary>Enlève le produit sous son ancien nom : ses raccourcis, son dossier et sa clé de désinstallation.</summary>
        private static void RetirerLePrecedent()
        {
            try
            {
                // 1) Les raccourcis du menu Démarrer, sous chacun des anciens noms.
                string menu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                if (!string.IsNullOrEmpty(menu) && Path.IsPathRooted(menu))
                    foreach (string nom in NomsPrecedents)
                    {
                        string lien = Path.Combine(menu, nom + ".lnk");
                        if (File.Exists(lien)) File.Delete(lien);
                    }

                // 2) Le dossier : rien d'autre qu'un dossier d'applications et qu'un dossier au nom prévu.
                if (Directory.Exists(DossierPrecedent))
                {
                    if (!DossierSur(DossierPrecedent, Environment.SpecialFolder.LocalApplicationData,
                            NomDossierPrecedent))
                        return;
                    // If neither immediate deletion nor a scheduled cleanup worked, the old
                    // uninstall key is kept.
                    if (!SupprimerLeDossier(DossierPrecedent)
                        && !ProgrammerLeNettoyage(DossierPrecedent, NomNettoyagePrecedent))
                        return;
                }

                // 3) La clé de désinstallation, en dernier : tant que le dossier reste, la trace du produit demeure.
                Registry.CurrentUser.DeleteSubKeyTree(CleDesinstallationPrecedente, false);
            }
            catch (Exception) { }
        }

        /// <summary>Suppression immédiate d'un dossier, avec un court temps d'attente si un fichier est encore verrouillé.</summary>
        private static bool SupprimerLeDossier(string dossier)
        {
            // Up to 10 tries 200 ms apart, about 2 seconds in all, for files still held open.
            for (int t = 0; t < 10; t++)
            {
                try { Directory.Delete(dossier, true); return true; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                System.Threading.Thread.Sleep(200);
            }
            // After the last failure, success is reported anyway if the folder has disappeared.
            return !Directory.Exists(dossier);
        }

        /// <summary>Supprime l'ancienne version, une fois terminée.</summary>
        public static void RetirerAncien()
        {
            try { if (File.Exists(AncienProgramme)) File.Delete(AncienProgramme); }
            catch (Exception) { }
        }

        /// <summary>Supprime tout ; rend null, ou le message de ce qui n'a pas pu être retiré.</summary>
        public static string Desinstaller(string dossierReglages, bool depuisLeProgrammeInstalle)
        {
            if (!DossierSur(Dossier, Environment.SpecialFolder.LocalApplicationData))
                return "Windows n'a pas indiqué votre dossier d'applications : rien n'a été supprimé.";
            try
            {
                // Settings are deleted only from a folder named NomDossier directly under
                // ApplicationData or LocalApplicationData.
                if (dossierReglages != null && Directory.Exists(dossierReglages))
                {
                    if (!(DossierSur(dossierReglages, Environment.SpecialFolder.ApplicationData, NomDossier)
                        || DossierSur(dossierReglages, Environment.SpecialFolder.LocalApplicationData, NomDossier)))
                        return "Le dossier des réglages n'est pas celui attendu : rien n'a été supprimé.";
                    Directory.Delete(dossierReglages, true);
                }
                if (File.Exists(Raccourci)) File.Delete(Raccourci);
                DemarrageWindows.Definir(false);
                // S'il reste une entrée de démarrage, Windows lancerait encore un fichier
                // que l'on est en train d'effacer.
                if (DemarrageWindows.EstActif())
                    return "Le démarrage avec Windows n'a pas pu être retiré.";

                if (Directory.Exists(Dossier))
                {
                    // A. Tenté depuis un autre dossier : le dossier peut être retiré maintenant.
                    bool retire = false;
                    // The running installed exe locks its own folder, so immediate deletion is
                    // only tried from elsewhere.
                    if (!depuisLeProgrammeInstalle)
                    {
                        try { Directory.Delete(Dossier, true); retire = true; }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                    // B. Lancé depuis ce programme même : il ne le peut pas encore lui-même.
                    //    Suppression normale, sinon après la fin — par CMD différé à l'ouverture de session.
                    if (!retire && !ProgrammerLeNettoyage(Dossier, NomNettoyage))
                        return "Le dossier du programme n'a pas pu être supprimé : " + Dossier;
                }

                // The key goes last so that any early return above leaves the product listed, and
                // uninstalling can be retried.
                Registry.CurrentUser.DeleteSubKeyTree(CleDesinstallation, false); // en dernier
                return null;
            }
            catch (Exception exc) { return exc.Message; }
        }

        /// <summary>Demande à Windows de supprimer le dossier à la prochaine ouverture de session.</summary>
        private static bool ProgrammerLeNettoyage(string dossier, string nomValeur)
        {
            // The ".ancien" exe is deleted first, so fewer files remain for the logon cleanup.
            RetirerAncien();
            // Un % ou un guillemet dans le chemin fausserait la commande : on refuse.
            if (dossier.IndexOf('%') >= 0 || dossier.IndexOf('"') >= 0) return false;
            // "/d" skips cmd AutoRun commands, and "/s /q" removes the whole tree without
            // prompting.
            string cmd = "\"" + Path.Combine(Environment.SystemDirectory, "cmd.exe") +
                "\" /d /c rmdir /s /q \"" + dossier + "\"";
            // Windows runs a RunOnce value once at the next logon and then deletes it.
            using (RegistryKey cle = Registry.CurrentUser.CreateSubKey(CleUneFois))
                cle.SetValue(nomValeur, cmd);
            return true;
        }

        /// <summary>True s'il reste une demande de nettoyage (désinstallation incomplète).</summary>
        public static bool NettoyageProgramme()
        {
            try
            {
                using (RegistryKey cle = Registry.CurrentUser.OpenSubKey(CleUneFois))
                    return cle != null && cle.GetValue(NomNettoyage) != null;
            }
            catch (Exception) { return false; }
        }

        // --- raccourci Windows (IShellLink), par COM ---

        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class RaccourciWindows { }

        /// <summary>
        /// The methods must stay in IShellLinkW order, because COM calls by slot position. Removing
        /// or reordering an unused getter would make every call after it hit the wrong method.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IRaccourciWindows
        {
            void GetPath(IntPtr fichier, int taille, IntPtr infos, uint drapeaux);
            void GetIDList(out IntPtr liste);
            void SetIDList(IntPtr liste);
            void GetDescription(IntPtr texte, int taille);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string texte);
            void GetWorkingDirectory(IntPtr dossier, int taille);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dossier);
            void GetArguments(IntPtr options, int taille);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string options);
            void GetHotkey(out short touche);
            void SetHotkey(short touche);
            void GetShowCmd(out int affichage);
            void SetShowCmd(int affichage);
            void GetIconLocation(IntPtr fichier, int taille, out int numero);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string fichier, int numero);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string chemin, uint reserve);
            void Resolve(IntPtr fenetre, uint drapeaux);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string fichier);
        }

        private static void CreerRaccourci()
        {
            // Creating the ComImport class instantiates the shell link object. It is released in
            // the finally block even if saving fails.
            var lien = (IRaccourciWindows)new RaccourciWindows();
            try
            {
                lien.SetPath(Programme);
                lien.SetWorkingDirectory(Dossier);
                lien.SetDescription("Mise en avant de la souris pour les formations");
                lien.SetIconLocation(Programme, 0);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)lien).Save(Raccourci, true);
            }
            finally { Marshal.ReleaseComObject(lien); }
        }
    }
}
