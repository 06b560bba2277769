/*
 * Loads loyalty cards (carte) with their type and rewards, and sorts them by whether they can be
 * used in a given store on a given day. LoadFromCarteClient finds card numbers matching the
 * filters, and each number goes through the private constructor, which reads the card row and then
 * its type and reward rows through LoadMetaCarte. The validity checks and point getters then only
 * read the loaded row, so they see the data as of the last load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;

namespace torbeZo
{
    /// <summary>
    /// Values are cast from typecarte.actioncarte, so a stored 1 or 2 maps to these members.
    /// </summary>
    public enum TypeCarte
    {
        Permanente = 1,
        Tournante = 2
    }

    /// <summary>
    /// A loyalty card (carte): its member, its type and the type's rewards, its points and where
    /// and until when it is valid.
    /// </summary>
    public class MetierCarteClient : CMetier
    {
        public class InfoCadeaux
        {
            public decimal? Montant;
            public decimal? Pourcentage;
            public bool cheque;
            public int Point;
        }

        public class CodeCarte
        {
            public string Code;
        }

        private TClassTable _Carte;
        public MetierTypeCarteClient MetierTypeCarteClient;
        public List<InfoCadeaux> Cadeaux = new List<InfoCadeaux>();

        /// <summary>
        /// The number is stored before LoadMetaCarte because that method reads it back through
        /// NoCarte to choose the row.
        /// </summary>
        private MetierCarteClient(ContexteMetier ContexteMetier, long NoCarte)
        {
            Initialise(ContexteMetier);
            _Carte["no_carte"] = NoCarte;
            LoadMetaCarte(ContexteMetier, DateTime.Now);
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _Carte = new TClassTables(Parent, new TRefTable("carte"), ContexteCMetier);
            return new TClassTable[] { _Carte };
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        public long NoCarte { get { return (long)_Carte["no_carte"]; } }
        public int Points { get { return (int)_Carte["points"]; } }

        /// <summary>
        /// A card with no no_membre is not linked to any member.
        /// </summary>
        public bool IsMembre()
        {
            return _Carte["no_membre"] != null;
        }

        /// <summary>Reads the card again, with its type and the type's rewards.</summary>
        public void LoadMetaCarte(ContexteMetier ContexteMetier, DateTime Date)
        {
            _Carte.Read(ContexteMetier, NoCarte);
            MetierTypeCarteClient = new MetierTypeCarteClient((TypeCarte)ContexteMetier.SqlQueryScalar<int>("SELECT actioncarte FROM typecarte WHERE no_typecarte = @p0", _Carte["no_typecarte"]));
            // A fresh list on each load keeps a repeated call from adding the same rewards twice;
            // rows arrive lowest points first.
            Cadeaux = new List<InfoCadeaux>();
            ContexteMetier.SQLReader("SELECT point, montant, pourcentage FROM recompense WHERE no_typecarte = @p0 ORDER BY point", data =>
            {
                Cadeaux.Add(new InfoCadeaux
                {
                    Point = data.DataReader.GetInt32(0),
                    Montant = (decimal?)data.DataReader.GetValue(1),
                    Pourcentage = (decimal?)data.DataReader.GetValue(2)
                });
            }, _Carte["no_typecarte"]);
        }

        /// <summary>
        /// Always a one-element list holding the card's own member.
        /// </summary>
        public List<long> GetMetaCartNoMembres()
        {
            return new List<long> { (long)_Carte["no_membre"] };
        }

        /// <summary>The floating points, while they last.</summary>
        public int GetMetaCartePointFlottantRestant(DateTime Date)
        {
            // When date_finflottant holds a midnight time, any Date on that same day still returns
            // the points, because Date's time part is dropped before comparing; with no end date,
            // no floating points are returned.
            var fin = (DateTime?)_Carte["date_finflottant"];
            return fin.HasValue && Date.Date <= fin.Value ? (int)_Carte["pointflottant"] : 0;
        }

        /// <summary>Valid in that store (or in every store) and not expired at that date.</summary>
        public bool IsCarteValide(long NoMagasin, DateTime Date)
        {
            // A card with no store is accepted in every store; with no_magasin 5, only NoMagasin 5
            // passes.
            return _EstValide(Date) && (_Carte["no_magasin"] == null || (long)_Carte["no_magasin"] == NoMagasin);
        }

        private bool _EstValide(DateTime Date)
        {
            var fin = (DateTime?)_Carte["date_fin"];
            // A card in quarantine (any non-zero value) is never valid; a null date_fin means it
            // never expires.
            return (int)_Carte["quarantaine"] == 0 && (!fin.HasValue || Date.Date <= fin.Value);
        }

        /// <summary>Cards valid here and now, valid in another store, and the others.</summary>
        public static void TriDesCartes(ContexteMetier Contexte, List<MetierCarteClient> Cartes, out List<MetierCarteClient> CarteValide, out List<MetierCarteClient> CarteMagasin, out List<MetierCarteClient> AutreCarte, long NoMagasin, DateTime Date)
        {
            // Each card ends up in exactly one list: for a card of store 5, not quarantined and
            // without end date, NoMagasin 3 puts it in CarteMagasin, NoMagasin 5 in CarteValide;
            // an expired or quarantined card goes to AutreCarte whatever its store.
            CarteValide = Cartes.Where(c => c.IsCarteValide(NoMagasin, Date)).ToList();
            CarteMagasin = Cartes.Where(c => !c.IsCarteValide(NoMagasin, Date) && c._EstValide(Date)).ToList();
            AutreCarte = Cartes.Where(c => !c._EstValide(Date)).ToList();
        }

        /// <summary>The cards of that number, member or code, the last changed last.</summary>
        public static List<MetierCarteClient> LoadFromCarteClient(ContexteMetier ContexteMetier, long? NoCarte, long? NoMembre, string Code)
        {
            // With no filter at all, no query runs, so the SQL never returns every card.
            if (NoCarte == null && NoMembre == null && string.IsNullOrWhiteSpace(Code))
                return new List<MetierCarteClient>();
            // A null filter disables its condition; blank codes count as no code and others are
            // trimmed; no_carte breaks ties in t_lastmodif so the order stays stable. Every card
            // found is loaded as of now, with its own reads.
            return ContexteMetier.SqlQueryListInt64("SELECT no_carte FROM carte WHERE (@p0::bigint IS NULL OR no_carte = @p0::bigint) AND (@p1::bigint IS NULL OR no_membre = @p1::bigint) AND (@p2::text IS NULL OR code = @p2::text) ORDER BY t_lastmodif, no_carte", NoCarte, NoMembre, string.IsNullOrWhiteSpace(Code) ? null : Code.Trim())
                .Select(no => new MetierCarteClient(ContexteMetier, no)).ToList();
        }

        public List<CodeCarte> GetCodes()
        {
            return new List<CodeCarte> { new CodeCarte { Code = (string)_Carte["code"] } };
        }
    }

    /// <summary>The type of a card and what it does.</summary>
    public class MetierTypeCarteClient
    {
        public class OptionCarte
        {
            public TypeCarte ActionCarte;
        }

        private readonly OptionCarte _Option;

        public MetierTypeCarteClient(TypeCarte ActionCarte)
        {
            _Option = new OptionCarte { ActionCarte = ActionCarte };
        }

        public OptionCarte GetOptionCarte()
        {
            return _Option;
        }
    }
}
