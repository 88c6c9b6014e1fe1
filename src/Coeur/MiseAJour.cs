using System;

namespace Pointeur.Coeur
{
    /// <summary>
    /// L'aiguillage du lancement : l'exécutable lancé peut ne pas être la
    /// copie installée.
    /// </summary>
    public enum Aiguillage
    {
        /// <summary>On est la copie installée, on démarre.</summary>
        Continuer,
        /// <summary>La copie installée est aussi récente ou plus : on la
        /// lance.</summary>
        LancerInstallee,
        /// <summary>Plus récente que la copie installée : on en propose la
        /// mise à jour.</summary>
        ProposerMiseAJour,
    }

    public static class MiseAJour
    {
        public static Aiguillage Decider(bool cEstLaCopieInstallee, string versionLancee, string versionInstallee)
        {
            Version lancee, installee;
            // Any unparsable version leads to a normal start rather than a redirect.
            if (cEstLaCopieInstallee
                || !Version.TryParse(versionLancee ?? "", out lancee)
                || !Version.TryParse(versionInstallee ?? "", out installee))
            {
                return Aiguillage.Continuer;
            }

            // Version compares components numerically, so 1.10 beats 1.9, and an absent component
            // ranks lower, so 1.2 is below 1.2.0. Equal versions launch the installed copy.
            if (lancee <= installee)
            {
                return Aiguillage.LancerInstallee;
            }

            return Aiguillage.ProposerMiseAJour;
        }

        /// <summary>
        /// La version en trois nombres, suivie du numéro de fabrication quand
        /// l'autre version porte les trois mêmes.
        /// </summary>
        public static string Lisible(string version, string autre)
        {
            Version lue;
            // ToString(3) throws when Build is absent, so shorter versions are returned unchanged.
            if (!Version.TryParse(version ?? "", out lue) || lue.Build < 0)
            {
                return version ?? "";
            }

            string courte = lue.ToString(3);
            Version comparee;
            bool memeRelease = Version.TryParse(autre ?? "", out comparee)
                && comparee.Build >= 0
                && comparee.ToString(3) == courte;
            if (!memeRelease || lue.Revision < 0)
            {
                return courte;
            }

            return courte + " (fabrication " + lue.Revision.ToString() + ")";
        }
    }
}
