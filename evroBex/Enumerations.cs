namespace evroBex
{
    /// <summary>How a sale line is priced; a plain line is NORMALE.</summary>
    public enum StatutVte
    {
        NORMALE = 0,
        SansPrix = 1,
        AvecPrixSolde = 2,
        AvecPrixPromo = 3,
        Offert = 4
    }

    /// <summary>What a kind of payment (reglement.comportement) is.</summary>
    public enum ComportementReglement
    {
        Autre = 0,
        Especes = 1,
        Cheque = 2,
        Carte = 3,
        Remise = 4,
        Bon = 5
    }
}
