/*
 * Maps Windows virtual-key codes to display names, in French or English, for keys whose label is
 * not the character they type, and builds F1 to F24 from their code. It also holds the modifier
 * codes that CompositeurTouches matches on. In both name lookups, index 0 of each pair is French
 * and index 1 is English.
 */
using System.Collections.Generic;

namespace Pointeur.Coeur
{
    /// <summary>Noms des touches dont le texte n'est pas le caractère imprimé : touches de fonction, navigation, modificateurs.</summary>
    public static class NomsTouches
    {
        /// <summary>
        /// Generic modifier codes; the side-specific codes below sit next to them so
        /// MettreAJourModificateur recognizes a modifier in either form.
        /// </summary>
        public const int MAJ = 0x10, CTRL = 0x11, ALT = 0x12;
        public const int MAJ_GAUCHE = 0xA0, MAJ_DROITE = 0xA1, CTRL_GAUCHE = 0xA2, CTRL_DROITE = 0xA3;
        public const int ALT_GAUCHE = 0xA4, ALT_GR = 0xA5, WIN_GAUCHE = 0x5B, WIN_DROITE = 0x5C;

        /// <summary>
        /// Each entry holds the French name first and the English name second; a code missing from
        /// the table gets null from Nom.
        /// </summary>
        private static readonly Dictionary<int, string[]> Noms = new Dictionary<int, string[]>
        {
            { 8, new[] { "Retour arrière", "Backspace" } },
            { 9, new[] { "Tab", "Tab" } },
            { 13, new[] { "Entrée", "Enter" } },
            { 19, new[] { "Pause", "Pause" } },
            { 20, new[] { "Verr. maj", "Caps Lock" } },
            { 27, new[] { "Échap", "Esc" } },
            { 32, new[] { "Espace", "Space" } },
            { 33, new[] { "Page préc.", "Page Up" } },
            { 34, new[] { "Page suiv.", "Page Down" } },
            { 35, new[] { "Fin", "End" } },
            { 36, new[] { "Début", "Home" } },
            { 37, new[] { "Flèche gauche", "Left" } },
            { 38, new[] { "Flèche haut", "Up" } },
            { 39, new[] { "Flèche droite", "Right" } },
            { 40, new[] { "Flèche bas", "Down" } },
            { 44, new[] { "Impr. écran", "PrtSc" } },
            { 45, new[] { "Inser", "Ins" } },
            { 46, new[] { "Suppr", "Del" } },
            { 93, new[] { "Menu", "Menu" } },
            { 144, new[] { "Verr. num", "Num Lock" } },
            { 145, new[] { "Arrêt défil", "Scroll Lock" } },
            { 106, new[] { "Pavé *", "Num *" } },
            { 107, new[] { "Pavé +", "Num +" } },
            { 109, new[] { "Pavé -", "Num -" } },
            { 110, new[] { "Pavé .", "Num ." } },
            { 111, new[] { "Pavé /", "Num /" } }
        };

        /// <summary>Le nom de la touche dans la langue voulue, F1 à F24 compris ; null pour les autres.</summary>
        public static string Nom(int touche, LangueTouches langue)
        {
            // F-key number from the code: 0x70 - 0x6F gives "F1", and 0x87 - 0x6F = 24 gives
            // "F24".
            if (EstTouchesFonction(touche)) return "F" + (touche - 0x6F);
            string[] noms;
            // Any language other than Anglais takes the French name.
            return Noms.TryGetValue(touche, out noms) ? noms[langue == LangueTouches.Anglais ? 1 : 0] : null;
        }

        public static string NomMaj(LangueTouches langue) => langue == LangueTouches.Anglais ? "Shift" : "Maj";

        /// <summary>Les touches affichées seules, sans modificateur : la saisie normale reste privée.</summary>
        public static bool EstTouchesFonction(int touche) => touche >= 0x70 && touche <= 0x87; // F1 à F24
    }
}
