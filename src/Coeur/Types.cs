using System;

namespace Pointeur.Coeur
{
    /// <summary>Les six fonctions qu'on allume et éteint.</summary>
    public enum Fonction { Halo, Clics, Projecteur, Loupe, Touches, Dessin }

    /// <summary>Les modificateurs d'un raccourci : les valeurs MOD_ de RegisterHotKey, passées telles quelles.</summary>
    [Flags]
    public enum Modificateurs { Alt = 1, Ctrl = 2, Maj = 4, Win = 8 }

    /// <summary>Ce que montrent les touches tapées (dans l'ordre de la liste des réglages).</summary>
    public enum ModeTouches { Raccourcis, Maintenues, Tout }

    /// <summary>La langue des noms de touches (dans l'ordre de la liste des réglages).</summary>
    public enum LangueTouches { Francais, Anglais }

    public enum OutilDessin { Crayon, Ligne, Fleche, Rectangle, Ellipse, Gomme }

    /// <summary>Ce qu'il faut afficher pour une frappe.</summary>
    public struct AffichageTouche
    {
        /// <summary>
        /// A default value has a null Texte and both flags false, so readers cannot assume text is
        /// present.
        /// </summary>
        public string Texte;
        public bool EstRaccourci;
        public bool EstMaintien;
    }
}
