using System;
using System.IO;
using System.Text;
using Pointeur.Coeur;

namespace Pointeur.Stockage
{
    /// <summary>Enregistre les réglages dans %APPDATA%\Priraro-Halo\reglages.ini.</summary>
    internal sealed class DepotReglages : IDepotReglages
    {
        private readonly string _chemin = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Installation.NomDossier, "reglages.ini");
        private static readonly string[] AnciensDossiers = { "Pointeur-Priraro", "Pointeur" };
        private static string AncienChemin(string dossier) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), dossier, "reglages.ini");

        /// <summary>Emplacement du fichier de réglages.</summary>
        public string Emplacement => _chemin;

        public Reglages Charger()
        {
            try
            {
                // Le fichier est en UTF-8 : on le lit ainsi et non dans la page de code de la machine,
                // qui mettrait en bouillie un chemin accentué.
                if (File.Exists(_chemin))
                    return Reglages.DepuisTexte(File.ReadAllText(_chemin, new UTF8Encoding(false)));
                // Old folders are tried in array order and the first settings file found wins.
                // They are only read here, and ReprendreLesAnciens removes them later.
                foreach (string dossier in AnciensDossiers)
                    if (File.Exists(AncienChemin(dossier)))
                        return Reglages.DepuisTexte(File.ReadAllText(AncienChemin(dossier), new UTF8Encoding(false)));
            }
            catch (IOException) { return new Reglages(); }
            catch (UnauthorizedAccessException) { return new Reglages(); }
            // Reached only when no settings file exists in the new folder or any old one. Defaults
            // are written so the file exists next time. A read error returns defaults without
            // writing, so an unreadable file is never overwritten.
            var neufs = new Reglages();
            Enregistrer(neufs);
            return neufs;
        }

        /// <summary>Reprend les réglages des anciens dossiers s'ils sont plus récents que les nouveaux, puis les retire.</summary>
        public void ReprendreLesAnciens()
        {
            try
            {
                foreach (string dossier in AnciensDossiers)
                {
                    string fichier = AncienChemin(dossier);
                    // The old folder may be deleted below, so it must sit under ApplicationData
                    // with exactly this name and must not be a link.
                    if (!Installation.DossierSur(Path.GetDirectoryName(fichier), Environment.SpecialFolder.ApplicationData, dossier)
                        || !File.Exists(fichier))
                        continue;
                    // The old file is copied only if the new one is missing or older. Otherwise it
                    // is simply deleted below.
                    if (!File.Exists(_chemin) || File.GetLastWriteTimeUtc(fichier) > File.GetLastWriteTimeUtc(_chemin))
                    {
                        // Une marge de quelques secondes avant l'écriture, pour juger si le fichier a bien été remplacé.
                        DateTime debut = DateTime.UtcNow.AddSeconds(-5);
                        Enregistrer(Reglages.DepuisTexte(File.ReadAllText(fichier, new UTF8Encoding(false))));
                        // Le fichier n'a pas été remplacé : un autre programme le tient. On attend le tour suivant.
                        if (!File.Exists(_chemin) || File.GetLastWriteTimeUtc(_chemin) < debut)
                            return;
                    }
                    // The old file is deleted only once the new one is known to be written or
                    // already newer. Enregistrer swallows its errors, so the early return above is
                    // what keeps the old file when the write silently failed.
                    File.Delete(fichier);
                    string brouillon = fichier + ".tmp";
                    if (File.Exists(brouillon))
                        File.Delete(brouillon);
                    // Seulement vide : un élément qui reste empêche naturellement de le retirer.
                    if (Directory.GetFileSystemEntries(Path.GetDirectoryName(fichier)).Length == 0)
                        Directory.Delete(Path.GetDirectoryName(fichier));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Errors are swallowed: a failed save leaves the previous file untouched, and the caller
        /// is not told.
        /// </summary>
        public void Enregistrer(Reglages reglages)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_chemin));
                // On s'écrit d'abord sur un brouillon, puis le fichier est remplacé d'un bloc :
                // même si l'usager redémarre brutalement, il n'en aura pas un réglages.ini à moitié écrit.
                string brouillon = _chemin + ".tmp";
                // Un BOM au début : PowerShell et Notepad ouvrent alors le fichier en UTF-8
                // au lieu de le lire dans la page de code par défaut (chemins accentués sains).
                File.WriteAllText(brouillon, reglages.EnTexte(), new UTF8Encoding(true));
                // File.Replace needs an existing destination, so the first save moves the draft
                // into place instead.
                if (File.Exists(_chemin))
                    File.Replace(brouillon, _chemin, null);
                else
                    File.Move(brouillon, _chemin);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
