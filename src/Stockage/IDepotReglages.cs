using Pointeur.Coeur;

namespace Pointeur.Stockage
{
    /// <summary>Là où les réglages survivent d'une séance à l'autre.</summary>
    internal interface IDepotReglages
    {
        Reglages Charger();
        void Enregistrer(Reglages reglages);
        /// <summary>
        /// Full path of the settings file.
        /// </summary>
        string Emplacement { get; }
    }
}
