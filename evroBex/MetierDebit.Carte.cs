/*
 * Attaches a loyalty card to the ticket and reads, for the card's members, their open vouchers,
 * account entries, cards and recent tickets. AddCarte loads the card, stores its number and points
 * on the ticket line, then hands off to _LectureBonEtCarteCP with the sale date. Each Load helper
 * passes its list of member numbers as one array parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RepGestionSQL;
using torbeZo;

namespace evroBex
{
    /// <summary>
    /// The loyalty card of a ticket and what it reads for the card's members.
    /// </summary>
    public partial class MetierDebit
    {
        public MetierCarteClient MetierCarteClient;
        private int _Totalpoint;
        private List<long> _ListeBons = new List<long>();
        private List<long> _EnComptes = new List<long>();
        private List<long> _ListeCPCarte = new List<long>();
        private List<long> _ListRecent = new List<long>();

        public bool IsCarte()
        {
            return MetierCarteClient != null;
        }

        /// <summary>Attaches the card of that number, member or code; null when none is found.</summary>
        public MetierCarteClient AddCarte(ContexteMetier ContexteMetier, long? NoCarte, long? NoMembre = null, DateTime? DateVente = null, string cfid = null)
        {
            // Only the first card the lookup returns is used.
            var carte = MetierCarteClient.LoadFromCarteClient(ContexteMetier, NoCarte, NoMembre, cfid).FirstOrDefault();
            if (carte == null)
                return null;
            // ResetCadeaux runs only when a different card was already attached; re-adding the
            // same card does not reset anything.
            if (IsCarte() && MetierCarteClient.NoCarte != carte.NoCarte)
                ResetCadeaux();
            MetierCarteClient = carte;
            _LigVte["no_carte"] = carte.NoCarte;
            _Totalpoint = carte.Points;
            // When no date is given, the date of the sale day is used.
            _LectureBonEtCarteCP(ContexteMetier, carte, DateVente ?? _MetierJourneeVente.GetEntVteDateVte());
            return carte;
        }

        /// <summary>The members' vouchers not used by any payment.</summary>
        private List<long> LoadListeBons(ContexteMetier ContexteMetier, List<long> NoMembres)
        {
            // NOT EXISTS keeps only the vouchers that no payment row refers to.
            return ContexteMetier.SqlQueryListInt64("SELECT no_bon FROM bon b WHERE no_membre = ANY(@p0) AND NOT EXISTS (SELECT 1 FROM payments p WHERE p.no_bon = b.no_bon) ORDER BY no_bon", NoMembres.ToArray());
        }

        private List<long> LoadEnComptes(ContexteMetier ContexteMetier, List<long> NoMembres)
        {
            return ContexteMetier.SqlQueryListInt64("SELECT no_encompte FROM encompte WHERE no_membre = ANY(@p0) ORDER BY no_encompte", NoMembres.ToArray());
        }

        /// <summary>The members' last tickets up to the sale date.</summary>
        private List<long> LoadTicketRecent(ContexteMetier ContexteMetier, DateTime? DateVente, List<long> NoMembres)
        {
            // Returns at most ten tickets, newest first. A null date removes the bound; otherwise
            // the bound is the date plus one day, so a date at midnight admits that whole day.
            return ContexteMetier.SqlQueryListInt64("SELECT l.no_ligvte FROM ligvte l JOIN carte c USING(no_carte) WHERE c.no_membre = ANY(@p0) AND (@p1::timestamp IS NULL OR l.heure < @p1::timestamp + interval '1 day') ORDER BY l.heure DESC LIMIT 10", NoMembres.ToArray(), DateVente);
        }

        private List<long> LoadListCPCarte(ContexteMetier ContexteMetier, List<long> NoMembres)
        {
            return ContexteMetier.SqlQueryListInt64("SELECT no_carte FROM carte WHERE no_membre = ANY(@p0) ORDER BY no_carte", NoMembres.ToArray());
        }
    }
}
