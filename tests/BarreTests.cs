using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Pointeur.Affichage;
using Pointeur.Coeur;
using Pointeur.Stockage;
using Xunit;
using static Pointeur.Tests.Outils;

namespace Pointeur.Tests
{
    public class BarreTests
    {
        static Button Bouton(BarreOutils barre, string texte) => barre.Controls.OfType<Button>().First(b => b.Text == texte);

        /// <summary>
        /// Calls the protected OnMouseDown/Move/Up by reflection, so a stroke is drawn without
        /// moving the real pointer. It uses the left button and one click.
        /// </summary>
        static void Souris(Ardoise ardoise, string quoi, int x, int y) =>
            typeof(Ardoise).GetMethod("OnMouse" + quoi, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(ardoise, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });

        [Fact]
        public void OnDessineUnTraitDepuisLaBarreEtOnLAnnule()
        {
            using (var controleur = Demarrer())
            {
                var barre = controleur.Barre;
                var ardoise = controleur.Ardoise;
                Assert.True(barre.Visible);
                Bouton(barre, "Dessin").PerformClick();
                Assert.True(ardoise.EnDessin);
                Bouton(barre, "╱").PerformClick();
                Assert.Equal(OutilDessin.Ligne, ardoise.Outil);
                Bouton(barre, "10").PerformClick();
                // Palette buttons have no text, so the red one (255, 0, 0) is found by its
                // background colour.
                barre.Controls.OfType<Button>().First(b => b.BackColor.ToArgb() == Color.FromArgb(255, 0, 0).ToArgb()).PerformClick();
                Assert.False(Bouton(barre, "↶").Enabled);

                Souris(ardoise, "Down", 100, 100);
                Souris(ardoise, "Move", 300, 100);
                Souris(ardoise, "Up", 300, 100);
                Assert.True(ardoise.ADesTraces);
                // The line runs from (100, 100) to (300, 100), so its midpoint (200, 100) must be
                // red on the canvas.
                Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), Champ<Bitmap>(ardoise, "_toile").GetPixel(200, 100).ToArgb());
                Assert.True(Bouton(barre, "↶").Enabled);

                Xdotool("key Escape"); // Échap quitte le dessin, le trait reste
                Assert.True(Attendre(() => !controleur.Reglages.DessinActif));
                Assert.True(ardoise.Ouverte && ardoise.ADesTraces);

                // Undoing the only stroke leaves the board empty, and the board then closes.
                Bouton(barre, "↶").PerformClick();
                Assert.False(ardoise.ADesTraces);
                Assert.False(ardoise.Ouverte);
            }
        }

        [Fact]
        public void LaBarreSeReplieSeDeplieEtGardeSaPlace()
        {
            Point place;
            using (var controleur = Demarrer())
            {
                var barre = controleur.Barre;
                Bouton(barre, "–").PerformClick();
                Assert.True(controleur.Reglages.BarreReduite);
                Assert.True(barre.Width < 100);
                // Point (20, 20) of the collapsed bar lands on the logo tab that unfolds it.
                Point logo = barre.PointToScreen(new Point(20, 20));
                Xdotool("mousemove " + logo.X + " " + logo.Y + " click 1");
                Assert.True(Attendre(() => !controleur.Reglages.BarreReduite), "la languette ne s'est pas dépliée");

                logo = barre.PointToScreen(new Point(60, 25));
                // The drag is sent in three steps, with Pomper between them so the message loop
                // handles each one before the next.
                Xdotool("mousemove " + logo.X + " " + logo.Y + " mousedown 1");
                Pomper(100);
                Xdotool("mousemove " + (logo.X + 120) + " " + (logo.Y + 200));
                Pomper(100);
                Xdotool("mouseup 1");
                Assert.True(Attendre(() => controleur.Reglages.BarrePlacee), "la barre n'a pas été déposée");
                place = barre.Location;
                Assert.Equal(place, new Point(controleur.Reglages.BarreX, controleur.Reglages.BarreY));
            }
            // A second Controleur reads the file the first one saved, so the bar must reopen at
            // the same place.
            using (var controleur = new Controleur(new DepotReglages())) // relancée : même place
                Assert.Equal(place, controleur.Barre.Location);
        }

        [Fact]
        public void UneCouleurPersoResteDansLesReglages()
        {
            using (var controleur = Demarrer())
            {
                // The colour dialog is modal and PerformClick on "+" blocks until it closes. A
                // timer ticking inside the modal loop fills in the code and validates.
                var minuterie = new Timer { Interval = 200 };
                minuterie.Tick += (a, b) =>
                {
                    var selecteur = Application.OpenForms.OfType<SelecteurCouleur>().FirstOrDefault();
                    if (selecteur == null) return;
                    minuterie.Stop();
                    Champ<TextBox>(selecteur, "_code").Text = "#123456";
                    Champ<Button>(selecteur, "_valider").PerformClick();
                };
                minuterie.Start();
                Bouton(controleur.Barre, "+").PerformClick();
                minuterie.Dispose();

                Assert.Equal(Color.FromArgb(0x12, 0x34, 0x56).ToArgb(), controleur.Ardoise.Couleur.ToArgb());
                string fichier = new DepotReglages().Emplacement;
                // Saving may land after the dialog closes, so the file is polled rather than read
                // once.
                Assert.True(Attendre(() => File.ReadAllText(fichier).Contains("couleur_perso_1 = #123456")));
            }
        }
    }
}
