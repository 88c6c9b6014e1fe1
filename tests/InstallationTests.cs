/*
 * Checks per-user installation against the real Run key and the file system: enabling start-up,
 * installing a copy, replacing the traces of a previous install, and uninstalling everything. It
 * also checks the launch decision between continuing, starting the installed copy or offering an
 * update, and that a second launch shows a hidden bar.
 */
using System.IO;
using Microsoft.Win32;
using Pointeur.Coeur;
using Pointeur.Stockage;
using Xunit;
using static Pointeur.Tests.Outils;

namespace Pointeur.Tests
{
    public class InstallationTests
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        static readonly string Exe = typeof(Controleur).Assembly.Location;

        /// <summary>
        /// Reads the start-up command stored under the program's Run value, or null when the key or
        /// the value is missing.
        /// </summary>
        static string Demarrage()
        {
            using (var cle = Registry.CurrentUser.OpenSubKey(Run)) return cle?.GetValue("Priraro Halo") as string;
        }

        [Fact]
        public void InstallerPuisDesinstallerPourLUtilisateur()
        {
            DemarrageWindows.Definir(true);
            // Before installation, the command points at the running executable with the --direct
            // flag.
            Assert.Equal("\"" + System.Windows.Forms.Application.ExecutablePath + "\" --direct", Demarrage());

            // The test takes a null result from Installer and Desinstaller as success.
            Assert.Null(Installation.Installer(Exe, "1.0.0"));
            Assert.True(Installation.EstInstalle());
            Assert.Equal("1.0.0", Installation.VersionInstallee());
            Assert.True(File.Exists(Installation.Programme));
            Assert.Contains("target=" + Installation.Programme, File.ReadAllText(Installation.Raccourci));
            // Installing rewrites the start-up command so it points at the installed copy, without
            // the --direct flag.
            Assert.Equal("\"" + Installation.Programme + "\"", Demarrage()); // réécrite vers la copie installée

            string reglages = Path.GetDirectoryName(new DepotReglages().Emplacement);
            // Passing the settings folder makes uninstall remove it as well, along with the
            // install folder, the shortcut and the Run value.
            Assert.Null(Installation.Desinstaller(reglages, false));
            Assert.False(Installation.EstInstalle());
            Assert.False(Directory.Exists(Installation.Dossier));
            Assert.False(File.Exists(Installation.Raccourci));
            Assert.False(Directory.Exists(reglages));
            Assert.False(DemarrageWindows.EstActif());
        }

        [Fact]
        public void LInstallationRemplaceLAncienPriraroPointeur()
        {
            // Creates the traces of the previous install: its folder and executable, its Uninstall
            // key and a Run value named Pointeur.
            Directory.CreateDirectory(Installation.DossierPrecedent);
            File.WriteAllText(Path.Combine(Installation.DossierPrecedent, "Priraro Pointeur.exe"), "");
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Pointeur").Dispose();
            using (var cle = Registry.CurrentUser.CreateSubKey(Run))
                cle.SetValue("Pointeur", @"""C:\Users\moi\AppData\Local\Programs\Pointeur-Priraro\Priraro Pointeur.exe""");
            Assert.True(Installation.PrecedentInstalle());

            Assert.Null(Installation.Installer(Exe, "1.0.0"));
            Assert.False(Installation.PrecedentInstalle());
            Assert.False(Directory.Exists(Installation.DossierPrecedent));
            Assert.NotNull(Demarrage()); // la ligne de démarrage de l'ancien passe au nouveau nom
            using (var cle = Registry.CurrentUser.OpenSubKey(Run)) Assert.Null(cle.GetValue("Pointeur"));
            // Cleans up, with no settings folder to remove.
            Assert.Null(Installation.Desinstaller(null, false));
        }

        [Fact]
        public void LeLancementChoisitEntreCopieInstalleeEtMiseAJour()
        {
            // When the first argument is true, the result is Continuer whatever the two versions
            // are.
            Assert.Equal(Aiguillage.Continuer, MiseAJour.Decider(true, "2.0.0.0", "1.0.0.0"));
            Assert.Equal(Aiguillage.LancerInstallee, MiseAJour.Decider(false, "1.0.0.0", "1.0.0.0"));
            Assert.Equal(Aiguillage.ProposerMiseAJour, MiseAJour.Decider(false, "1.2.0.0", "1.1.9.0"));
            Assert.Equal(Aiguillage.Continuer, MiseAJour.Decider(false, "1.2.0.0", null));
            // Lisible keeps the first three parts of the first version and shows its fourth part,
            // 7, as the build number. The second version does not change the text here.
            Assert.Equal("1.2.0 (fabrication 7)", MiseAJour.Lisible("1.2.0.7", "1.2.0.3"));
        }

        [Fact]
        public void UneSecondeLanceeMontreLaBarre()
        {
            using (var controleur = Demarrer())
            {
                controleur.Modifier(r => { r.BarreVisible = false; });
                Assert.False(controleur.Barre.Visible);
                controleur.MontrerLaBarre();
                Assert.True(controleur.Barre.Visible);
                // When the bar is already visible, a second call makes it blink, so its background
                // leaves its usual colour within a second.
                controleur.MontrerLaBarre(); // déjà là : elle clignote
                Assert.True(Attendre(() => controleur.Barre.BackColor != System.Drawing.Color.FromArgb(244, 238, 250), 1000));
            }
        }
    }
}
