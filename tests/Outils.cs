using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Pointeur.Natif;
using Pointeur.Stockage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pointeur.Tests
{
    /// <summary>Ce que les tests partagent : le programme monté comme Programme le monte, la souris et le clavier d'X.</summary>
    internal static class Outils
    {
        /// <summary>Le contrôleur comme au démarrage, sur le fil de l'interface de ce test.</summary>
        public static Controleur Demarrer()
        {
            // The context is set before the controller is built, so work it posts back runs on
            // this thread whenever messages are pumped.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var depot = new DepotReglages();
            // Each test starts from the default settings.
            System.IO.File.Delete(depot.Emplacement); // chaque test part des réglages d'origine
            var controleur = new Controleur(depot);
            // Lets start-up messages and timers run before the test acts.
            Pomper(100);
            return controleur;
        }

        /// <summary>Fait tourner la boucle des messages jusqu'à ce que la condition tienne.</summary>
        public static bool Attendre(Func<bool> condition, int millisecondes = 4000)
        {
            var montre = Stopwatch.StartNew();
            while (montre.ElapsedMilliseconds < millisecondes)
            {
                // Pumping messages is what lets hooks, timers and posted work fire; sleeping alone
                // would freeze them.
                Application.DoEvents();
                if (condition()) return true;
                Thread.Sleep(10);
            }
            // One last check after the deadline, so a late success still counts.
            return condition();
        }

        /// <summary>
        /// The condition is never true, so this always pumps for the full duration.
        /// </summary>
        public static void Pomper(int millisecondes) => Attendre(() => false, millisecondes);

        /// <summary>La souris et le clavier d'X, comme un utilisateur.</summary>
        public static void Xdotool(string arguments)
        {
            // Waits until xdotool exits. The input it sent still has to be pumped.
            using (var p = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
                p.WaitForExit();
        }

        /// <summary>
        /// Looks only at private instance fields declared on the runtime type itself, so a field
        /// declared in a base class is not found.
        /// </summary>
        public static T Champ<T>(object objet, string nom) =>
            (T)objet.GetType().GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(objet);

        /// <summary>Le centre de la fenêtre, tel que Windows (ici la doublure) la voit placée.</summary>
        public static System.Drawing.Point Centre(IntPtr fenetre)
        {
            Win.GetWindowRect(fenetre, out Win.RECT r);
            // Integer division rounds toward zero: left 10 and right 21 give 15.
            return new System.Drawing.Point((r.Gauche + r.Droite) / 2, (r.Haut + r.Bas) / 2);
        }
    }
}
