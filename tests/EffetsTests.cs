using System;
using System.Drawing;
using System.Linq;
using Pointeur.Affichage;
using Pointeur.Coeur;
using Pointeur.Entrees;
using Pointeur.Natif;
using Xunit;
using static Pointeur.Tests.Outils;

namespace Pointeur.Tests
{
    public class EffetsTests
    {
        [Fact]
        public void LeHaloSuitLaSouris()
        {
            using (var controleur = Demarrer())
            {
                IntPtr halo = Champ<Halo>(controleur, "_halo").Poignee;
                Xdotool("mousemove 300 200");
                // The failure message carries the actual centre, to show how far off the halo is.
                Assert.True(Attendre(() => Centre(halo) == new Point(300, 200)), "halo en " + Centre(halo));
                Xdotool("mousemove 520 410");
                Assert.True(Attendre(() => Centre(halo) == new Point(520, 410)));
                Assert.True(Win.IsWindowVisible(halo));
            }
        }

        [Fact]
        public void UnClicMontreSaMarquePuisElleDisparait()
        {
            using (var controleur = Demarrer())
            {
                // A 300 ms click duration lets the mark disappear within the wait.
                controleur.Modifier(r => r.ClicDuree = 300);
                IntPtr gauche = Champ<System.Collections.Generic.Dictionary<BoutonSouris, MarqueClic>>(controleur, "_clics")[BoutonSouris.Gauche].Poignee;
                Xdotool("mousemove 400 300 mousedown 1");
                Assert.True(Attendre(() => Win.IsWindowVisible(gauche)));
                Assert.Equal(new Point(400, 300), Centre(gauche));
                Xdotool("mouseup 1");
                Assert.True(Attendre(() => !Win.IsWindowVisible(gauche)), "la marque reste");
            }
        }

        [Fact]
        public void LeProjecteurPerceLEcranAutourDeLaSouris()
        {
            using (var controleur = Demarrer())
            {
                Xdotool("mousemove 640 500");
                // Lets the pointer move be processed first, so the spotlight opens centred on
                // (640, 500).
                Pomper(200);
                controleur.Basculer(Fonction.Projecteur);
                var projecteur = Champ<Projecteur>(controleur, "_projecteur");
                IntPtr carre = Champ<FenetreCalque>(projecteur, "_carre").Poignee;
                Assert.True(Win.IsWindowVisible(carre));
                Assert.Equal(new Point(640, 500), Centre(carre));
                Win.GetWindowRect(Champ<FenetreSimple[]>(projecteur, "_bandes")[0].Handle, out Win.RECT haut);
                // The square is 360 wide, so the top band stops 180 above the pointer: 500 - 180 =
                // 320.
                Assert.Equal(500 - 180, haut.Bas);
                Xdotool("mousemove 200 250");
                Assert.True(Attendre(() => Centre(carre) == new Point(200, 250)));

                controleur.Basculer(Fonction.Projecteur);
                Assert.False(Win.IsWindowVisible(carre));
            }
        }

        [Fact]
        public void LesBandesDuProjecteurCouvrentLEcranSaufLeCarre()
        {
            var ecran = new Rectangle(0, 0, 1280, 1024);
            // The second square lies partly off screen: only 260 × 124 = 32240 pixels of it are
            // visible. The bands must then cover 1310720 - 32240 = 1278480 pixels.
            foreach (var carre in new[] { new Rectangle(500, 400, 360, 360), new Rectangle(-100, 900, 360, 360) })
            {
                var bandes = Projecteur.Bandes(ecran, carre);
                long surface = bandes.Sum(b => (long)b.Width * b.Height);
                var visible = Rectangle.Intersect(ecran, carre);
                Assert.Equal((long)ecran.Width * ecran.Height - (long)visible.Width * visible.Height, surface);
                Assert.All(bandes, b => Assert.True(Rectangle.Intersect(b, carre).Width * Rectangle.Intersect(b, carre).Height == 0));
            }
        }

        [Fact]
        public void LaLoupeSePoseACoteDeLaSouris()
        {
            using (var controleur = Demarrer())
            {
                Xdotool("mousemove 300 300");
                controleur.Basculer(Fonction.Loupe);
                var loupe = Champ<Loupe>(controleur, "_loupe");
                Assert.False(loupe.EnEchec);
                IntPtr bulle = Champ<FenetreSimple>(loupe, "_hote").Handle;
                Assert.True(Attendre(() => Win.IsWindowVisible(bulle)));
                Win.GetWindowRect(bulle, out Win.RECT r);
                // With LoupeACote, the bubble sits below and to the right of the pointer.
                Assert.True(r.Gauche > 300 && r.Haut > 300, "bulle en " + r.Gauche + "," + r.Haut);
                // The bubble is 175 pixels wide.
                Assert.Equal(175, r.Droite - r.Gauche);

                controleur.Modifier(x => x.LoupeACote = false);
                // Without LoupeACote, the bubble is centred on the pointer.
                Assert.True(Attendre(() => Centre(bulle) == new Point(300, 300)));
                controleur.Basculer(Fonction.Loupe);
                Assert.Null(Champ<FenetreSimple>(loupe, "_hote"));
            }
        }

        [Fact]
        public void LaBulleBasculeQuandElleSortiraitDeLEcran()
        {
            var ecran = new Rectangle(0, 0, 1280, 1024);
            // Near the bottom-right corner, the bubble flips so that it ends before the pointer on
            // both axes.
            Point coin = Loupe.Coin(new Point(1250, 1000), 175, 200, true, ecran, 1);
            Assert.True(coin.X + 175 <= 1250 && coin.Y + 175 <= 1000);
            // Centred placement subtracts half the size with integer division: 175 / 2 = 87.
            Assert.Equal(new Point(1250 - 87, 1000 - 87), Loupe.Coin(new Point(1250, 1000), 175, 200, false, ecran, 1));
        }

        [Fact]
        public void SansLoupeWindowsLaBulleResteCachee()
        {
            // The variable sends the magnifier down its failure path. It is cleared in finally so
            // later tests in the same process are not affected.
            Environment.SetEnvironmentVariable("PRIRARO_SANS_LOUPE", "1");
            try
            {
                using (var controleur = Demarrer())
                {
                    controleur.Basculer(Fonction.Loupe);
                    var loupe = Champ<Loupe>(controleur, "_loupe");
                    Assert.True(loupe.EnEchec);
                    Assert.Null(Champ<FenetreSimple>(loupe, "_hote"));
                }
            }
            finally { Environment.SetEnvironmentVariable("PRIRARO_SANS_LOUPE", null); }
        }
    }
}
