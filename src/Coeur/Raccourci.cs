/*
 * Holds a global shortcut as modifier flags plus a Windows virtual-key code, and converts it to
 * and from text such as "Ctrl+Maj+F9". Lire reads every '+'-separated part but the last as a
 * modifier name and the last as the key, which CodeTouche maps to a code. ToString writes the same
 * names back, so its output reads again. A Touche of 0 means no shortcut.
 */
using System;

namespace Pointeur.Coeur
{
    public struct Raccourci
    {
        public Modificateurs Modificateurs;
        /// <summary>
        /// Virtual-key code: 'A' to 'Z' and '0' to '9' use their upper-case character codes, F1 to
        /// F24 run from 0x70 to 0x87, and 0 means unset.
        /// </summary>
        public int Touche;

        public bool EstVide
        {
            get
            {
                return Touche == 0;
            }
        }

        /// <summary>
        /// Lit "Ctrl+Maj+F9" ou "F13". Une lettre ou un chiffre seul, ou avec
        /// la seule Maj, est refusé : il se déclencherait à chaque frappe,
        /// alors que les touches de fonction seules restent possibles.
        /// </summary>
        public static bool Lire(string texte, out Raccourci raccourci)
        {
            // On a false return the out value may already hold modifiers or a key read so far;
            // only the return value says whether it is usable.
            raccourci = new Raccourci();
            if (string.IsNullOrWhiteSpace(texte))
            {
                return false;
            }

            // A trailing '+', as in "Ctrl+", leaves an empty last part that CodeTouche turns into
            // 0, so the text is refused.
            var parties = texte.Split('+');
            for (int i = 0; i < parties.Length; i++)
            {
                var nom = parties[i].Trim().ToLowerInvariant();
                bool derniere = i == parties.Length - 1;

                if (!derniere)
                {
                    // Repeating a modifier, as in "Ctrl+Ctrl+A", just sets the same flag again.
                    if (nom == "ctrl" || nom == "control")
                    {
                        raccourci.Modificateurs |= Modificateurs.Ctrl;
                    }
                    else if (nom == "alt")
                    {
                        raccourci.Modificateurs |= Modificateurs.Alt;
                    }
                    else if (nom == "maj" || nom == "shift")
                    {
                        raccourci.Modificateurs |= Modificateurs.Maj;
                    }
                    else if (nom == "win" || nom == "windows")
                    {
                        raccourci.Modificateurs |= Modificateurs.Win;
                    }
                    else
                    {
                        return false;
                    }
                    continue;
                }

                raccourci.Touche = CodeTouche(nom);
                if (raccourci.Touche == 0)
                {
                    return false;
                }
            }

            bool toucheDeFonction = raccourci.Touche >= 0x70 && raccourci.Touche <= 0x87; // F1 à F24
            bool modifie = (raccourci.Modificateurs & (Modificateurs.Alt | Modificateurs.Ctrl | Modificateurs.Win)) != 0;
            // Maj alone does not count: "Maj+A" is refused, while "Alt+A" and "F13" pass, and
            // "Ctrl+Maj+F9" gives Ctrl and Maj with key 0x78.
            return toucheDeFonction || modifie;
        }

        /// <summary>
        /// Lettres, chiffres et F1 à F24 : les codes de touches virtuelles de
        /// Windows.
        /// </summary>
        private static int CodeTouche(string nom)
        {
            if (nom.Length == 0)
            {
                return 0;
            }

            if (nom.Length == 1)
            {
                char c = char.ToUpperInvariant(nom[0]);
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    return c;
                }
                return 0;
            }

            int numero;
            // A length of 3 at most keeps "f1" to "f24"; "f0" and "f25" fail the range check, and
            // "f13" gives 0x70 + 12 = 0x7C.
            if (nom.Length <= 3 && nom[0] == 'f' && int.TryParse(nom.Substring(1), out numero) && numero >= 1 && numero <= 24)
            {
                return 0x70 + numero - 1;
            }

            return 0;
        }

        public override string ToString()
        {
            if (EstVide)
            {
                return "";
            }

            // Modifiers are always written in the order Ctrl, Alt, Maj, Win, whatever order Lire
            // read them in.
            var parties = new System.Collections.Generic.List<string>();
            if ((Modificateurs & Modificateurs.Ctrl) != 0)
            {
                parties.Add("Ctrl");
            }
            if ((Modificateurs & Modificateurs.Alt) != 0)
            {
                parties.Add("Alt");
            }
            if ((Modificateurs & Modificateurs.Maj) != 0)
            {
                parties.Add("Maj");
            }
            if ((Modificateurs & Modificateurs.Win) != 0)
            {
                parties.Add("Win");
            }

            if (Touche >= 0x70 && Touche <= 0x87)
            {
                parties.Add("F" + (Touche - 0x70 + 1));
            }
            else
            {
                // Letter and digit codes equal their characters, so the cast writes them back as
                // "A" or "7".
                parties.Add(((char)Touche).ToString());
            }
            return string.Join("+", parties);
        }
    }
}
