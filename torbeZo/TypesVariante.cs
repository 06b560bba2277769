/*
 * Declares two enums whose members carry French display labels through Description attributes:
 * TypeChAuto chooses between none, a fixed amount or a percentage of a debit, and Validite chooses
 * how a validity date is bounded.
 */
namespace torbeZo
{
    public enum TypeChAuto
    {
        [System.ComponentModel.Description("Aucun")]
        Aucun,
        [System.ComponentModel.Description("Montant fixe")]
        Montant,
        [System.ComponentModel.Description("Pourcentage du débit en cours")]
        PourcentageDebit,
        /// <summary>
        /// The label marks this member as no longer supported, but it stays declared, so
        /// PourcentageProchainDebit keeps the value 4 instead of moving to 3.
        /// </summary>
        [System.ComponentModel.Description("(Cette option n'est plus supportée) Selon les articles achetés")]
        SelonArticle,
        /// <summary>
        /// Applique le pourcentage au prochain débit ajouté
        /// </summary>
        [System.ComponentModel.Description("Pourcentage du prochain débit")]
        PourcentageProchainDebit
    }

    /// <summary>
    /// Values run from 0 in declaration order, so Aucune is 0 and is also the enum's default.
    /// </summary>
    public enum Validite
    {
        [System.ComponentModel.Description("Aucune limite dans le temps")]
        Aucune,
        [System.ComponentModel.Description("Relative à la date de création de vente")]
        RelativeCreation,
        [System.ComponentModel.Description("Prolonger la date de validité à chaque vente")]
        RelativeVente,
        [System.ComponentModel.Description("Date précise dans l'année")]
        Fix
    }
}
