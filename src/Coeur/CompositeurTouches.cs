using System.Collections.Generic;

namespace Pointeur.Coeur
{
    /// <summary>
    /// Transforme les appuis et relâchements du clavier en libellés prêts à afficher.
    /// Tenu à part du crochet clavier pour être testé sans clavier : on lui donne des appuis, il
    /// répond du texte. AltGr arrive sous la forme Ctrl + AltGr sur les claviers ; les états passés
    /// devant sont ceux du clavier que Windows connaissait au moment de la frappe.
    /// </summary>
    public sealed class CompositeurTouches
    {
        private bool _ctrl, _alt, _maj, _win, _altGr, _winSeul;
        private char _accentEnAttente;

        public LangueTouches Langue;
        public ModeTouches Mode;
        public bool Maj => _maj;
        public bool AltGr => _altGr;

        /// <summary>Les états des modificateurs, repris du pilote à chaque évènement clavier.</summary>
        public void Synchroniser(bool ctrl, bool alt, bool maj, bool win, bool altGr)
        {
            _ctrl = ctrl;
            _alt = alt;
            _maj = maj;
            // The driver reporting Win up also drops a lone Win whose release was never seen.
            if (!win)
            {
                _winSeul = false; // le Win qui servait de raccourci est passé, le suivant est seul
            }
            _win = win;
            _altGr = altGr;
        }

        /// <summary>Un appui. Renvoie ce qui s'affiche : null si rien n'est à dire.</summary>
        public AffichageTouche? Appui(int touche, char caractere, bool accentMort, char signeDeBase)
        {
            if (MettreAJourModificateur(touche, true))
            {
                // A modifier press shows text only in Maintenues mode, as the whole set currently
                // held.
                return Mode == ModeTouches.Maintenues ? TouchesTenues() : null;
            }
            // Any other key pressed while Win is held cancels the lone Win, so Win + E shows once
            // on press and nothing again on Win release.
            _winSeul = false; // un autre appui : le Win n'est plus seul

            // Ctrl and Alt count only without AltGr, because AltGr also reports Ctrl. Otherwise
            // typing € with AltGr + E would show as "Ctrl + Alt + E". Shift alone never makes a
            // shortcut, but F1 to F24 always do, even with no modifier.
            bool modifie = ((_ctrl || _alt || _win) && !_altGr) || NomsTouches.EstTouchesFonction(touche);
            if (modifie)
            {
                // A shortcut discards a pending dead accent so it cannot attach to later typing.
                _accentEnAttente = '\0';
                List<string> parties = new List<string>();
                if (_ctrl && !_altGr) parties.Add("Ctrl");
                if (_alt && !_altGr) parties.Add("Alt");
                if (_maj) parties.Add(NomsTouches.NomMaj(Langue));
                if (_win) parties.Add("Win");
                parties.Add(NomTouche(touche, signeDeBase));
                return new AffichageTouche { Texte = string.Join(" + ", parties), EstRaccourci = true };
            }

            // Outside Tout mode only shortcuts and function keys are shown; ordinary typing gives
            // null.
            if (Mode != ModeTouches.Tout)
            {
                return null;
            }
            if (accentMort)
            {
                // A dead key shows nothing yet; its accent waits for the next character.
                _accentEnAttente = caractere;
                return null;
            }
            // Printable characters except DEL (127); the space key is always shown as a plain
            // space.
            if ((caractere >= ' ' && caractere != 127) || touche == 0x20)
            {
                string texte = touche == 0x20 ? " " : Accentuer(caractere);
                _accentEnAttente = '\0';
                return new AffichageTouche { Texte = texte, EstRaccourci = false };
            }
            // Remaining non-printable keys show by name, such as Enter or the arrows; unnamed ones
            // give null.
            string nom = NomsTouches.Nom(touche, Langue);
            _accentEnAttente = '\0';
            return nom == null ? null : new AffichageTouche { Texte = nom, EstRaccourci = true };
        }

        /// <summary>Le relâchement d'un modificateur seul peut porter un raccourci à lui seul (Win seul).</summary>
        public AffichageTouche? Relachement(int touche)
        {
            bool winSeul = (touche == NomsTouches.WIN_GAUCHE || touche == NomsTouches.WIN_DROITE) && _winSeul;
            MettreAJourModificateur(touche, false);
            if (!winSeul)
            {
                return null;
            }
            _winSeul = false;
            return new AffichageTouche { Texte = "Win", EstRaccourci = true };
        }

        private AffichageTouche? TouchesTenues()
        {
            List<string> parties = new List<string>();
            // While AltGr is held, Ctrl and Alt are replaced by a single "AltGr".
            if (_ctrl && !_altGr) parties.Add("Ctrl");
            if (_alt && !_altGr) parties.Add("Alt");
            if (_altGr) parties.Add("AltGr");
            if (_maj) parties.Add(NomsTouches.NomMaj(Langue));
            if (_win) parties.Add("Win");
            return parties.Count == 0
                ? (AffichageTouche?)null
                : new AffichageTouche { Texte = string.Join(" + ", parties), EstRaccourci = true, EstMaintien = true };
        }

        /// <summary>
        /// Returns true only for modifier keys; the generic, left and right codes share one flag.
        /// ALT_GR sets _altGr, never _alt.
        /// </summary>
        private bool MettreAJourModificateur(int touche, bool enfoncee)
        {
            switch (touche)
            {
                case NomsTouches.CTRL:
                case NomsTouches.CTRL_GAUCHE:
                case NomsTouches.CTRL_DROITE:
                    _ctrl = enfoncee;
                    return true;
                case NomsTouches.ALT:
                case NomsTouches.ALT_GAUCHE:
                    _alt = enfoncee;
                    return true;
                case NomsTouches.ALT_GR:
                    _altGr = enfoncee;
                    return true;
                case NomsTouches.MAJ:
                case NomsTouches.MAJ_GAUCHE:
                case NomsTouches.MAJ_DROITE:
                    _maj = enfoncee;
                    return true;
                case NomsTouches.WIN_GAUCHE:
                case NomsTouches.WIN_DROITE:
                    _win = enfoncee;
                    if (enfoncee)
                    {
                        _winSeul = true;
                    }
                    return true;
                default:
                    return false;
            }
        }

        private string NomTouche(int touche, char signeDeBase)
        {
            string nom = NomsTouches.Nom(touche, Langue);
            if (nom != null)
            {
                return nom;
            }
            // Virtual codes for A–Z and 0–9 equal their ASCII characters, so 0x41 gives "A".
            if ((touche >= 0x41 && touche <= 0x5A) || (touche >= 0x30 && touche <= 0x39))
            {
                return ((char)touche).ToString();
            }
            // Otherwise the unshifted character in upper case, so 'é' gives "É"; control
            // characters, space and '\0' give "?".
            return signeDeBase > ' ' ? char.ToUpperInvariant(signeDeBase).ToString() : "?";
        }

        /// <summary>
        /// Un accent mort suivi d'une lettre : ^ + e se rend en ê ; sans forme composée,
        /// ^ + s se rend en ^s.
        /// </summary>
        private string Accentuer(char caractere)
        {
            if (_accentEnAttente == 0)
            {
                return caractere.ToString();
            }
            char diacritique;
            switch (_accentEnAttente)
            {
                case '^': diacritique = '\u0302'; break;
                case '¨': diacritique = '\u0308'; break;
                case '`': diacritique = '\u0300'; break;
                case '~': diacritique = '\u0303'; break;
                case '´': diacritique = '\u0301'; break;
                // A dead key not in this table is shown before the character, uncombined.
                default: return _accentEnAttente.ToString() + caractere;
            }
            // The combining mark goes after the base letter, then NFC joins them: 'e' + U+0302
            // gives "ê", length 1. With no precomposed form the length stays 2 and the accent is
            // shown apart.
            string compose = (caractere + diacritique.ToString()).Normalize(System.Text.NormalizationForm.FormC);
            return compose.Length == 1 ? compose : _accentEnAttente.ToString() + caractere;
        }
    }
}
