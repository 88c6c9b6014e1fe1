/*
 * Drives the input layer from outside: xdotool sends real key presses and mouse moves, and each
 * test then pumps the message loop with Attendre until the controller's settings or the mouse
 * hook's callback show the effect. It also checks that registering a global shortcut is refused
 * when another window holds the combination or when it was already added.
 */
using System;
using Pointeur.Coeur;
using Pointeur.Entrees;
using Pointeur.Natif;
using Xunit;
using static Pointeur.Tests.Outils;

namespace Pointeur.Tests
{
    public class EntreesTests
    {
        [Fact]
        public void LeRaccourciDuHaloLEteintPuisLeRallume()
        {
            using (var controleur = Demarrer())
            {
                // Turns the shortcut on first, because Demarrer deletes the settings file and
                // starts from default settings.
                controleur.Modifier(r => r.HaloRaccourciActif = true);
                Xdotool("key ctrl+alt+shift+h");
                Assert.True(Attendre(() => !controleur.Reglages.HaloActif));
                // Pressing the same combination again turns the halo back on, so the shortcut
                // toggles.
                Xdotool("key ctrl+alt+shift+h");
                Assert.True(Attendre(() => controleur.Reglages.HaloActif));
            }
        }

        [Fact]
        public void UnRaccourciDejaPrisEstRefuseEtUnVideNEstPasUnEchec()
        {
            using (var autre = new System.Windows.Forms.Form())
            using (var raccourcis = new RaccourcisGlobaux())
            {
                Raccourci.Lire("Ctrl+Alt+F9", out Raccourci pris);
                // Another window takes Ctrl+Alt+F9 under id 99, so Ajouter meets a combination the
                // system has already given out.
                Assert.True(Win.RegisterHotKey(autre.Handle, 99, (uint)pris.Modificateurs, (uint)pris.Touche));
                Assert.False(raccourcis.Ajouter(pris, () => { }));
                // An empty Raccourci counts as success, so a blank shortcut is not reported as a
                // failure.
                Assert.True(raccourcis.Ajouter(new Raccourci(), () => { }));

                Win.UnregisterHotKey(autre.Handle, 99);
                Assert.True(raccourcis.Ajouter(pris, () => { }));
                // Once freed, the combination can be added once. A second Ajouter of it is
                // refused, and ToutRetirer releases it again.
                Assert.False(raccourcis.Ajouter(pris, () => { }), "la même combinaison deux fois");
                raccourcis.ToutRetirer();
                Assert.True(raccourcis.Ajouter(pris, () => { }));
            }
        }

        [Fact]
        public void LaSurveillanceRemetLeCrochetRetireEtDonneLaPosition()
        {
            using (var controleur = Demarrer())
            {
                var souris = Champ<CrochetSouris>(controleur, "_souris");
                var vue = System.Drawing.Point.Empty;
                souris.Deplacement += p => vue = p;
                Xdotool("mousemove 100 100");
                Assert.True(Attendre(() => vue == new System.Drawing.Point(100, 100)));

                // Removing the hook behind the object's back imitates the system dropping it, so
                // moves made meanwhile must not reach Deplacement.
                Win.UnhookWindowsHookEx(Champ<IntPtr>(souris, "_crochet")); // Windows l'a retiré
                Xdotool("mousemove 150 160");
                Pomper(200);
                Assert.Equal(new System.Drawing.Point(100, 100), vue);
                // Surveiller reinstalls the hook and reports the current pointer position at once,
                // which is why the next assertion does not wait.
                souris.Surveiller();
                Assert.Equal(new System.Drawing.Point(150, 160), vue);
                Xdotool("mousemove 170 180");
                Assert.True(Attendre(() => vue == new System.Drawing.Point(170, 180)), "le crochet n'est pas revenu");
            }
        }
    }
}
