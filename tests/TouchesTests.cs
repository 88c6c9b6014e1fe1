/*
 * Tests the key display. Real key presses from xdotool must appear as the bubble's text in both
 * shortcut-only and full mode, and a click must end the text being built. Pure checks cover
 * password and terminal detection, where the bubble lands in the work area, and how the composer
 * names keys and joins a dead key with a letter.
 */
using System;
using Pointeur.Affichage;
using Pointeur.Coeur;
using Pointeur.Natif;
using Xunit;
using static Pointeur.Tests.Outils;

namespace Pointeur.Tests
{
    public class TouchesTests
    {
        [Fact]
        public void LesTouchesTapeesSAffichent()
        {
            using (var controleur = Demarrer())
            {
                // Basculer switches the feature on and starts listening to the keyboard.
                controleur.Basculer(Fonction.Touches);
                Assert.True(controleur.Touches.ClavierEcoute);
                Xdotool("key ctrl+c");
                // In the starting mode, a modifier combination is shown with its parts joined by "
                // + ".
                Assert.True(Attendre(() => controleur.Touches.Texte == "Ctrl + C"), "vu : " + controleur.Touches.Texte);
                IntPtr bulle = Champ<FenetreCalque>(controleur.Touches, "_fenetre").Poignee;
                Assert.True(Win.IsWindowVisible(bulle));

                // In mode Tout, plain typing builds up into one text, and a shortcut replaces that
                // text instead of being added to it.
                controleur.Modifier(r => r.TouchesMode = ModeTouches.Tout);
                Xdotool("type bonjour");
                Assert.True(Attendre(() => controleur.Touches.Texte == "bonjour"), "vu : " + controleur.Touches.Texte);
                Xdotool("key ctrl+v");
                Assert.True(Attendre(() => controleur.Touches.Texte == "Ctrl + V"));

                // A second Basculer stops listening and hides the bubble window.
                controleur.Basculer(Fonction.Touches);
                Assert.False(controleur.Touches.ClavierEcoute);
                Assert.False(Win.IsWindowVisible(bulle));
            }
        }

        [Fact]
        public void UnClicClotLeTexteEnCours()
        {
            using (var controleur = Demarrer())
            {
                controleur.Modifier(r => { r.TouchesActives = true; r.TouchesMode = ModeTouches.Tout; });
                Xdotool("type ab");
                Assert.True(Attendre(() => controleur.Touches.Texte == "ab"));
                // The click ends the current text. Pomper lets the click be handled before the
                // next key, so c starts a new text instead of making abc.
                Xdotool("mousemove 600 600 click 1");
                Pomper(150);
                Xdotool("type c");
                Assert.True(Attendre(() => controleur.Touches.Texte == "c"), "vu : " + controleur.Touches.Texte);
            }
        }

        [Fact]
        public void LesChampsMotDePasseEtLesTerminauxSontProteges()
        {
            // The two styles differ only in bit 0x20, which decides the answer for the Edit class.
            // The same bit on the Button class does not count.
            Assert.True(AfficheurTouches.EstMotDePasse("Edit", 0x50010020));
            Assert.False(AfficheurTouches.EstMotDePasse("Edit", 0x50010000));
            Assert.False(AfficheurTouches.EstMotDePasse("Button", 0x20));
            // A console window class restricts the display to shortcuts. So does a listed process
            // name, even when the class is empty.
            Assert.True(AfficheurTouches.RaccourcisSeulement("ConsoleWindowClass", "conhost"));
            Assert.True(AfficheurTouches.RaccourcisSeulement("", "mstsc"));
            Assert.False(AfficheurTouches.RaccourcisSeulement("Notepad", "notepad"));
        }

        [Fact]
        public void LaBulleSePlaceDansLaZoneDeTravail()
        {
            var zone = new System.Drawing.Rectangle(0, 0, 1000, 800);
            var taille = new System.Drawing.Size(200, 50);
            // With a 1000x800 zone, a 200x50 bubble and a margin of 40: the centred x is
            // (1000-200)/2 = 400, the bottom y is 800-50-40 = 710, the right x is 1000-200-40 =
            // 760, and the left x and top y equal the margin.
            Assert.Equal(new System.Drawing.Point(400, 710), AfficheurTouches.Placer("bas-centre", taille, zone, 40));
            Assert.Equal(new System.Drawing.Point(760, 40), AfficheurTouches.Placer("haut-droite", taille, zone, 40));
            Assert.Equal(new System.Drawing.Point(40, 710), AfficheurTouches.Placer("bas-gauche", taille, zone, 40));
        }

        [Fact]
        public void LeCompositeurNommeLesRaccourcisEtComposeLesAccents()
        {
            var compositeur = new CompositeurTouches { Mode = ModeTouches.Tout, Langue = LangueTouches.Anglais };
            compositeur.Synchroniser(false, false, false, false, false);
            // A dead key gives nothing to show yet, and the next letter then comes back composed
            // as ê.
            Assert.Null(compositeur.Appui(0xDB, '^', true, '^'));
            Assert.Equal("ê", compositeur.Appui(0x45, 'e', false, 'e').Value.Texte);
            // Named keys use the English names chosen by Langue.
            Assert.Equal("Enter", compositeur.Appui(0x0D, '\r', false, '\0').Value.Texte);
            Assert.Equal("F5", compositeur.Appui(0x74, '\0', false, '\0').Value.Texte);
            // Pressed alone and then released, the Windows key is named Win on its release.
            compositeur.Appui(NomsTouches.WIN_GAUCHE, '\0', false, '\0');
            Assert.Equal("Win", compositeur.Relachement(NomsTouches.WIN_GAUCHE).Value.Texte);
            // A key with no special name gives null, while 27 gets its French name.
            Assert.Null(NomsTouches.Nom(0x41, LangueTouches.Francais));
            Assert.Equal("Échap", NomsTouches.Nom(27, LangueTouches.Francais));
        }
    }
}
