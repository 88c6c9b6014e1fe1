/*
 * Entry point that keeps one running copy through a named mutex and coordinates with other copies
 * through two named events: one asks the running copy to quit, the other asks it to show its
 * toolbar. Before taking the mutex, a copy started without the direct option may offer to install
 * or update. It stops the running copy by signalling the quit event and waiting for the mutex,
 * then hands over to the installed executable. The uninstall option follows its own
 * confirm-stop-remove path, and a copy that finds the mutex taken only signals the show event and
 * exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Pointeur.Coeur;
using Pointeur.Stockage;

namespace Pointeur
{
    /// <summary>
    /// Le point d'entrée : une seule copie à la fois ; relancé, il montre la barre de la copie qui tourne.
    /// </summary>
    internal static class Programme
    {
        /// <summary>
        /// Shared tail of both "still open" messages, prefixed with the current or the former name.
        /// </summary>
        private const string ResteOuvert =
            " est encore ouvert. Quittez-le (icône près de l'horloge, « Quitter »), puis recommencez.";

        [STAThread]
        private static void Main(string[] options)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The uninstall option short-circuits everything, including the single-instance check.
            if (Array.IndexOf(options, Installation.OptionDesinstaller) >= 0)
            {
                Desinstaller();
                return;
            }
            // Lancée par une autre copie, qui a déjà réglé l'installation
            if (Array.IndexOf(options, Installation.OptionDirect) < 0 && LaisserLaPlace()) return;

            bool premier;
            Mutex verrou;
            // The creator asks for initial ownership, and premier reports whether it got it; a
            // mutex it may not access ends the process silently.
            try { verrou = new Mutex(true, NomVerrou, out premier); }
            catch (UnauthorizedAccessException) { return; }

            using (verrou)
            {
                // A copy that is not first never owns the mutex; it only signals the auto-reset
                // event that the running copy waits on.
                if (!premier)
                {
                    // Une copie tourne déjà : elle montre sa barre.
                    using (var appel = new EventWaitHandle(false, EventResetMode.AutoReset, NomRappel)) appel.Set();
                    return;
                }

                // Only the first copy cleans old installation traces and refreshes the startup
                // entry. When no install under the former name exists, it also imports settings
                // from the old store.
                Installation.RetirerAncien();
                DemarrageWindows.Rafraichir(false);
                if (!Installation.PrecedentInstalle()) new DepotReglages().ReprendreLesAnciens();

                // Both events are created by name here so other processes opening the same names
                // reach these handles.
                using (var arret = new EventWaitHandle(false, EventResetMode.AutoReset, NomArret))
                using (var appel = new EventWaitHandle(false, EventResetMode.AutoReset, NomRappel))
                {
                    var controleur = new Controleur(new DepotReglages());
                    try
                    {
                        // Thread-pool callbacks run off the UI thread, so they post to this
                        // thread's context; a Windows Forms context is created if none is
                        // installed yet.
                        var fil = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
                        // The stop wait fires once (last argument true) and posts Quitter. The
                        // show wait re-arms after each signal, so every relaunch shows the toolbar
                        // again; -1 means no timeout.
                        var enAttente = ThreadPool.RegisterWaitForSingleObject(arret,
                            (e, delai) => fil.Post(_ => controleur.Quitter(), null), null, -1, true);
                        var rappelEnAttente = ThreadPool.RegisterWaitForSingleObject(appel,
                            (e, delai) => fil.Post(_ => controleur.MontrerLaBarre(), null), null, -1, false);
                        // Blocks until the controller ends the message loop; both waits are then
                        // unregistered before the events are disposed.
                        Application.Run(controleur);
                        enAttente.Unregister(null);
                        rappelEnAttente.Unregister(null);
                        GC.KeepAlive(enAttente);
                        GC.KeepAlive(rappelEnAttente);
                    }
                    finally { controleur.Dispose(); }
                }
            }
        }

        private const string NomVerrou = "Pointeur-Priraro-instance-unique";
        private const string NomArret = "Pointeur-Priraro-demande-d-arret";
        private const string NomRappel = "Pointeur-Priraro-montrer-la-barre";

        private const string EncoreOuvert = "Priraro Halo" + ResteOuvert;

        private const string PrecedentEncoreOuvert = "Priraro Pointeur" + ResteOuvert;

        /// <summary>
        /// Returns true when this process should exit, either because the work was handed off or
        /// because a running copy would not stop. False means Main continues its normal start.
        /// Nothing happens unless the installation folder check passes.
        /// </summary>
        private static bool LaisserLaPlace()
        {
            string ceFichier = Application.ExecutablePath;
            bool deCetteSession = Installation.DossierSur(Installation.Dossier, Environment.SpecialFolder.LocalApplicationData, Installation.NomDossier);
            if (!deCetteSession) return false;

            string question;
            var depot = new DepotReglages();
            // Build metadata after '+' is dropped, so "1.4.0+abc" is stored and compared as
            // "1.4.0".
            string version = Application.ProductVersion.Split('+')[0];
            string messageEncoreOuvert = EncoreOuvert;
            // A stored "don't ask" version equal to this one skips the dialog below.
            bool dejaRepondu = depot.Charger().InstallationSansQuestion == version;

            // Only the former-name install exists: a remembered answer plus a running copy leaves
            // everything alone; otherwise the rename question is prepared and the busy message
            // uses the former name.
            if (!Installation.EstInstalle() && Installation.PrecedentInstalle())
            {
                if (dejaRepondu && UneCopieTourne()) return false;
                messageEncoreOuvert = PrecedentEncoreOuvert;
                question = "Priraro Pointeur s'appelle maintenant Priraro Halo.\n\n"
                    + "La version installée sur ce PC porte encore l'ancien nom.\n"
                    + "La remplacer par Priraro Halo ? Vos réglages sont conservés.\n\n"
                    + "Non : ce fichier démarre à la place de la version installée, sans rien changer.";
            }
            else if (!Installation.EstInstalle())
            {
                // Nothing installed: a remembered answer, or any running copy, lets this file
                // start normally without asking.
                if (dejaRepondu || UneCopieTourne()) return false;
                question = "Priraro Halo n'est pas installé sur ce PC.\n\n"
                    + "L'installer ? (menu Démarrer, aucun droit administrateur)\n\n"
                    + "Non : ce fichier démarre sans rien installer.";
            }
            else
            {
                string ceLogiciel = VersionDuFichier(ceFichier);
                string installe = VersionDuFichier(Installation.Programme);
                // Decider weighs whether this file is the installed program and both file
                // versions. Continuer runs this file as is, LancerInstallee hands straight to the
                // installed copy, and any other result offers an update.
                var aiguillage = MiseAJour.Decider(
                    Installation.EstLeProgrammeInstalle(ceFichier), ceLogiciel, installe);
                if (aiguillage == Aiguillage.Continuer) return false;
                if (aiguillage == Aiguillage.LancerInstallee) return LancerLaCopieInstallee();
                if (dejaRepondu && UneCopieTourne()) return false;
                question = "Priraro Halo " + MiseAJour.Lisible(installe, ceLogiciel)
                    + " est installé sur ce PC.\nLe fichier que vous venez d'ouvrir est plus récent ("
                    + MiseAJour.Lisible(ceLogiciel, installe) + ").\n\n"
                    + "Mettre à jour la version installée ?\n\n"
                    + "Non : ce fichier démarre à la place de la version installée, sans rien changer.";
            }

            bool oui = false, nePlusDemander = false;
            if (!dejaRepondu)
            {
                using (var dialogue = new QuestionInstallation("Priraro Halo", question))
                {
                    oui = dialogue.ShowDialog() == DialogResult.Yes;
                    // The "don't ask again" box only counts on a No answer.
                    nePlusDemander = !oui && dialogue.NePlusDemander;
                }
            }

            string echec = null;
            // The running copy is asked to stop even after a No, since this file then runs in its
            // place. The mutex is released only after installing and saving, so a copy started
            // meanwhile finds it taken.
            using (var fermee = FermerCelleQuiTourne())
            {
                // Not freed within the wait: installation is skipped and the busy message is
                // chosen.
                if (fermee == null) echec = messageEncoreOuvert;
                else
                {
                    if (oui) echec = Installation.Installer(ceFichier, version);
                    if (oui && echec == null && !Installation.PrecedentInstalle()) depot.ReprendreLesAnciens();
                    if (nePlusDemander)
                    {
                        var reglages = depot.Charger();
                        reglages.InstallationSansQuestion = version;
                        depot.Enregistrer(reglages);
                    }
                    fermee.ReleaseMutex();
                }
            }

            // Compared by reference to the message assigned above, which tells a busy copy apart
            // from an installation error text.
            if (echec == messageEncoreOuvert)
            {
                MessageBox.Show(messageEncoreOuvert, "Priraro Halo");
                return true;
            }
            // Declined: this process starts itself. Installed: hand over to the installed copy,
            // and if that launch fails this one runs instead.
            if (!oui) return false;
            if (echec == null) return LancerLaCopieInstallee();

            MessageBox.Show("L'installation n'a pas pu se terminer : " + echec
                + "\n\nPriraro Halo démarre quand même, sans être installé.", "Priraro Halo");
            return false;
        }

        /// <summary>
        /// Dit si une copie du programme est déjà en marche, d'après son verrou.
        /// </summary>
        private static bool UneCopieTourne()
        {
            try
            {
                Mutex verrou;
                // A mutex that exists but cannot be accessed still counts as running, through the
                // catch below; an opened handle is closed at once, since only existence matters.
                if (!Mutex.TryOpenExisting(NomVerrou, out verrou)) return false;
                verrou.Dispose();
                return true;
            }
            catch (UnauthorizedAccessException) { return true; }
        }

        private static string VersionDuFichier(string chemin)
        {
            // Any failure reading version info yields null, which is passed on to MiseAJour
            // unchanged.
            try { return FileVersionInfo.GetVersionInfo(chemin).FileVersion; }
            catch (Exception) { return null; }
        }

        /// <returns>Le verrou détenu, qu'il faut relâcher une fois l'installation posée ; null si elle n'a pas pu partir.</returns>
        private static Mutex FermerCelleQuiTourne()
        {
            // Signals the stop event the running copy waits on, then tries to take the mutex for
            // up to 5 seconds.
            using (var demande = new EventWaitHandle(false, EventResetMode.AutoReset, NomArret)) demande.Set();
            var verrou = new Mutex(false, NomVerrou);
            bool libre;
            try { libre = verrou.WaitOne(5000); }
            catch (AbandonedMutexException) { libre = true; } // elle vient de partir, c'est la place que nous cherchons
            if (libre) return verrou;

            verrou.Dispose();
            return null;
        }

        private static bool LancerLaCopieInstallee()
        {
            try
            {
                // OptionDirect makes the launched copy skip the installation check and go straight
                // to the mutex.
                var info = new ProcessStartInfo(Installation.Programme, Installation.OptionDirect);
                info.UseShellExecute = false;
                info.WorkingDirectory = Installation.Dossier;

                using (var processus = Process.Start(info))
                {
                    if (processus == null) return false;
                    // Un arrêt dans les premiers instants veut dire qu'elle n'a pas pu démarrer,
                    // sauf si une copie tourne déjà.
                    return !processus.WaitForExit(1500) || UneCopieTourne();
                }
            }
            catch (Exception) { return false; }
        }

        private static void Desinstaller()
        {
            // Cancel is the default button, so pressing Enter right away removes nothing.
            if (MessageBox.Show("Désinstaller Priraro Halo de ce PC ?\n\n"
                    + "Le programme, son raccourci et vos réglages seront supprimés.",
                    "Désinstaller Priraro Halo", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;

            string message;
            using (var fermee = FermerCelleQuiTourne())
            {
                if (fermee == null) message = EncoreOuvert;
                else
                {
                    // Removes the installation along with the settings folder, told whether this
                    // running file is the installed one; a null result means success, otherwise it
                    // is the reason shown.
                    string detail = Installation.Desinstaller(
                        Path.GetDirectoryName(new DepotReglages().Emplacement),
                        Installation.EstLeProgrammeInstalle(Application.ExecutablePath));
                    // Released only after removal, so a copy started meanwhile finds the mutex
                    // taken.
                    fermee.ReleaseMutex();
                    message = detail == null
                        ? "Priraro Halo est désinstallé."
                            + (Installation.NettoyageProgramme() ? " Son dossier sera supprimé à la prochaine ouverture de session." : "")
                        : "La désinstallation n'a pas pu se terminer : " + detail;
                }
            }
            MessageBox.Show(message, "Désinstaller Priraro Halo");
        }
    }
}
