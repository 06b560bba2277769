/*
 * Names what a sale line does as combinable flags, where each return variant is Retour ORed with
 * the bits it shares with a sale.
 */
using System;

namespace ralrifen_GestionStock
{
    public static class QueVeuxTu
    {
        [Flags]
        public enum TAction
        {
            /// <summary>
            /// Vente is zero, the absence of every bit, so a test with &amp; can never find it.
            /// </summary>
            Vente = 0,
            Retour = 1,
            Solde = 2,
            Promo = 4,
            Cadeau = 8,
            Defectueux = 16,
            Offert = 32,
            VenteEnPoint = 64,
            RetourSolde = Retour | Solde,
            RetourPromo = Retour | Promo,
            RetourDefectueux = Retour | Defectueux,
            RetourDefectueuxSolde = Retour | Defectueux | Solde,
            RetourDefectueuxPromo = Retour | Defectueux | Promo,
            RetourOffert = Retour | Offert,
            RetourDefectueuxOffert = Retour | Defectueux | Offert,
            RetourVenteEnPoint = Retour | VenteEnPoint
        }
    }
}
