/*
 * Parses ini text into one flat, case-insensitive map keyed "section/key". It then answers typed
 * lookups (text, boolean, bounded integer, #RRGGBB colour, shortcut), each falling back to a
 * caller default when the key is absent, empty or unreadable. Lire builds the object, and every
 * getter goes through Texte, so an empty value counts as missing everywhere. Couleurs parses and
 * writes the colour format that Couleur reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace Pointeur.Coeur
{
    /// <summary>
    /// Lecteur de fichier ini : sections et clés insensibles à la casse,
    /// lignes commençant par ; ou # ignorées. La vieille section [Pointeur]
    /// se lit comme [Halo].
    /// </summary>
    public sealed class FichierIni
    {
        /// <summary>
        /// Keys are the section name, a slash and the key name. A key met twice keeps the last
        /// value, and keys written before any header land under "/key".
        /// </summary>
        private readonly Dictionary<string, string> _valeurs =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static FichierIni Lire(string texte)
        {
            var fichier = new FichierIni();
            string section = "";
            // Splitting on '\n' alone also handles Windows line ends, because Trim removes the
            // trailing '\r'. A null text reads as an empty file.
            foreach (string brut in (texte ?? "").Split('\n'))
            {
                string ligne = brut.Trim();
                if (ligne.Length == 0 || ligne[0] == ';' || ligne[0] == '#')
                {
                    continue;
                }
                if (ligne[0] == '[' && ligne[ligne.Length - 1] == ']')
                {
                    section = ligne.Substring(1, ligne.Length - 2).Trim();
                    if (string.Equals(section, "pointeur", StringComparison.OrdinalIgnoreCase))
                    {
                        section = "halo"; // la vieille section, mêmes réglages
                    }
                    continue;
                }
                int egal = ligne.IndexOf('=');
                // A line with no '=' or with nothing before it is skipped, so "=x" stores nothing.
                if (egal <= 0)
                {
                    continue;
                }
                fichier._valeurs[section + "/" + ligne.Substring(0, egal).Trim()] = ligne.Substring(egal + 1).Trim();
            }
            return fichier;
        }

        public string Texte(string section, string cle, string defaut)
        {
            string valeur;
            return _valeurs.TryGetValue(section + "/" + cle, out valeur) && valeur.Length > 0
                ? valeur
                : defaut;
        }

        public bool Booleen(string section, string cle, bool defaut)
        {
            // Matching ignores case, so "OUI" is true; an unknown word and a missing key both give
            // defaut.
            string valeur = Texte(section, cle, "").ToLowerInvariant();
            if (valeur == "oui" || valeur == "1" || valeur == "vrai" || valeur == "true")
            {
                return true;
            }
            if (valeur == "non" || valeur == "0" || valeur == "faux" || valeur == "false")
            {
                return false;
            }
            return defaut;
        }

        public int Entier(string section, string cle, int defaut, int mini, int maxi)
        {
            int valeur;
            if (!int.TryParse(Texte(section, cle, ""), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out valeur))
            {
                // The default is bounded too: with defaut 50 and maxi 20, a missing key gives 20.
                valeur = defaut;
            }
            return Calculs.Borner(valeur, mini, maxi);
        }

        public Color Couleur(string section, string cle, Color defaut)
        {
            Color couleur;
            return Couleurs.Lire(Texte(section, cle, ""), out couleur) ? couleur : defaut;
        }

        public Raccourci LireRaccourci(string section, string cle, Raccourci defaut)
        {
            // The null default tells an absent or empty key apart from a written one. Exactly
            // lower-case "aucun" gives the empty shortcut rather than the default, and text that
            // Raccourci.Lire refuses falls back to defaut.
            string texte = Texte(section, cle, null);
            if (texte == null)
            {
                return defaut;
            }
            if (texte == "aucun")
            {
                return default(Raccourci);
            }
            Raccourci lu;
            return Raccourci.Lire(texte, out lu) ? lu : defaut;
        }
    }

    /// <summary>
    /// Les couleurs au format #RRGGBB.
    /// </summary>
    public static class Couleurs
    {
        /// <summary>
        /// Lit "#RRGGBB", en majuscules ou minuscules, les blancs autour
        /// ignorés.
        /// </summary>
        public static bool Lire(string texte, out Color couleur)
        {
            couleur = Color.Empty;
            if (texte == null)
            {
                return false;
            }
            texte = texte.Trim();
            // After trimming, exactly seven characters starting with '#' are required: "#FF8000"
            // gives R 255, G 128, B 0, while "FF8000" or "#F80" are refused.
            if (texte.Length != 7 || texte[0] != '#')
            {
                return false;
            }

            int valeur;
            if (!int.TryParse(texte.Substring(1), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out valeur))
            {
                return false;
            }
            // Alpha is always 255; the three bytes are pulled out of the 24-bit number by shifting
            // and masking.
            couleur = Color.FromArgb(255, (valeur >> 16) & 0xff, (valeur >> 8) & 0xff, valeur & 0xff);
            return true;
        }

        public static string Ecrire(Color c)
        {
            // Writes upper-case hex without alpha, in the form Lire accepts back.
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }
    }
}
