/*
 * Exercises settings from end to end. The settings window and the tray-icon menu change live
 * values, and the store writes them to a text file after a delay. The text format must round-trip,
 * clamp out-of-range values and read an older layout. The last test picks up a settings file from
 * an older sibling folder.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pointeur.Coeur;
using Pointeur.Stockage;
using Xunit;
using static Pointeur.Tests.Outils;

namespace Pointeur.Tests
{
    public class ReglagesTests
    {
        [Fact]
        public void LaFenetreDesReglagesChangeUnReglageEtRemetLaPageParDefaut()
        {
            using (var controleur = Demarrer())
            {
                controleur.OuvrirReglages();
                var fenetre = controleur.FenetreReglages;
                fenetre.Montrer("Halo");
                // The first slider on the Halo page is reached through the private _contenu panel
                // and stands for the halo size.
                var taille = Champ<Panel>(fenetre, "_contenu").Controls.OfType<TrackBar>().First();
                taille.Value = 150;
                Assert.True(Attendre(() => controleur.Reglages.HaloTaille == 150));
                // Resetting the page puts back the value a fresh Reglages holds.
                fenetre.RemettreParDefaut("Halo");
                Assert.Equal(new Reglages().HaloTaille, controleur.Reglages.HaloTaille);
            }
        }

        [Fact]
        public void LeMenuDeLIconeAllumeUneFonctionEtSeCoche()
        {
            using (var controleur = Demarrer())
            {
                var icone = Champ<IconeNotification>(controleur, "_icone");
                var projecteur = Champ<ToolStripMenuItem>(icone, "_projecteur");
                // One menu click both switches the feature on in the settings and ticks its own
                // item.
                projecteur.PerformClick();
                Assert.True(controleur.Reglages.ProjecteurActif);
                Assert.True(projecteur.Checked);
                // Clicking the bar item hides the bar.
                Champ<ToolStripMenuItem>(icone, "_barre").PerformClick();
                Assert.False(controleur.Barre.Visible);
            }
        }

        [Fact]
        public void LesReglagesSontGardesEtLesTouchesNeSeRallumentPas()
        {
            string fichier;
            using (var controleur = Demarrer())
            {
                fichier = controleur.EmplacementReglages;
                controleur.Modifier(r => { r.HaloTaille = 123; r.TouchesActives = true; r.DessinActif = true; });
                // Writing is deferred, so the file is polled until the new size appears in it.
                Assert.True(Attendre(() => File.ReadAllText(fichier).Contains("taille = 123")), "pas écrit après une demi-seconde");
                // After a reload within the same session, TouchesActives keeps the value set
                // above.
                controleur.Recharger();
                Assert.True(controleur.Reglages.TouchesActives);
            }
            var relus = Reglages.DepuisTexte(File.ReadAllText(fichier));
            Assert.Equal(123, relus.HaloTaille);
            // The saved text carries a comment header line ahead of the values.
            Assert.Contains("; Réglages d'Priraro Halo", File.ReadAllText(fichier));
        }

        [Fact]
        public void LeTexteDesReglagesSeRelitEtBorneCeQuiDepasse()
        {
            // Values away from the defaults, including one custom drawing colour, must come back
            // identical after being written and read again.
            var r = new Reglages { LoupeZoom = 350, TouchesMode = ModeTouches.Tout, TouchesLangue = LangueTouches.Anglais };
            r.DessinCouleursPerso[2] = System.Drawing.Color.FromArgb(1, 2, 3);
            var relus = Reglages.DepuisTexte(r.EnTexte());
            Assert.Equal(r.EnTexte(), relus.EnTexte());

            // Text in the older layout: the [Pointeur] section with forme = disque maps to the
            // full halo thickness, 9999 is clamped to 400, and an unknown mode falls back to the
            // default.
            var vieux = Reglages.DepuisTexte("[Pointeur]\nforme = disque\ntaille = 9999\n[touches]\nmode = n'importe\n");
            Assert.Equal(Reglages.HaloEpaisseurPleine, vieux.HaloEpaisseur);
            Assert.Equal(400, vieux.HaloTaille);
            Assert.Equal(new Reglages().TouchesMode, vieux.TouchesMode);
        }

        [Fact]
        public void LesReglagesDUnAncienDossierSontRepris()
        {
            var depot = new DepotReglages();
            File.Delete(depot.Emplacement);
            // The older file sits in a Pointeur folder beside the current settings folder, under
            // the same parent.
            string ancien = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(depot.Emplacement)), "Pointeur", "reglages.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(ancien));
            File.WriteAllText(ancien, "[halo]\ntaille = 222\n");
            // Charger already finds the older file before it is moved.
            Assert.Equal(222, depot.Charger().HaloTaille);
            // Taking the old settings over deletes the old folder, and the value survives in the
            // new place.
            depot.ReprendreLesAnciens();
            Assert.False(Directory.Exists(Path.GetDirectoryName(ancien)));
            Assert.Equal(222, depot.Charger().HaloTaille);
        }
    }
}
