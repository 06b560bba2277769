/*
 * Wraps one ligvte row as a sale ticket, with its payments rows and its detvte lines. A ticket is
 * either built by MetierJourneeVente.CreateDebit, which links it to the day's entvte key and to a
 * seller, or read back by key or by tag. Sauvegarde first spreads the ticket discount over the
 * lines, then freezes each line total into pvtttc before the base save. ModReg and DetVte are thin
 * typed views over a payments or detvte row, so anything written through them lands directly in
 * the ticket's tables. ListCheckData reports a ticket whose payments do not add up to its lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;
using torbeZo;

namespace evroBex
{
    /// <summary>
    /// A sale ticket: its ligvte row, its lines (detvte) and its payments.
    /// </summary>
    public partial class MetierDebit : CMetier
    {
        /// <summary>
        /// Assigned in NewClass; the constructors use it right after Initialise, so NewClass must
        /// already have run by then.
        /// </summary>
        private TClassTable _LigVte;
        private readonly Dictionary<long, int> _DicVte = new Dictionary<long, int>();
        private int _GroupeEdit;
        /// <summary>
        /// Set by the linking constructor or by LoadLigVte; it stays null for a ticket read by
        /// LoadLigVte that is still in creation.
        /// </summary>
        private MetierJourneeVente _MetierJourneeVente;

        public MetierJourneeVente MetierJourneeVente
        {
            get { return _MetierJourneeVente; }
        }

        /// <summary>
        /// Only prepares the tables; outside code reaches a ticket through the internal constructor
        /// or LoadLigVte.
        /// </summary>
        private MetierDebit(ContexteMetier ContexteMetier)
        {
            Initialise(ContexteMetier);
        }

        /// <summary>
        /// Copies the day's no_entvte key and the seller into the new ligvte row; being internal,
        /// it is reached from MetierJourneeVente.CreateDebit.
        /// </summary>
        internal MetierDebit(ContexteMetier ContexteMetier, MetierJourneeVente MetierJourneeVente, long NoVendeur) : this(ContexteMetier)
        {
            _MetierJourneeVente = MetierJourneeVente;
            _LigVte["no_entvte"] = MetierJourneeVente.EntVte["no_entvte"];
            _LigVte["no_vendeur"] = NoVendeur;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            // ligvte is the only root table; payments and the other rows are reached from it
            // through GetTables and GetTable.
            _LigVte = new TClassTables(Parent, new TRefTable("ligvte"), ContexteCMetier);
            return new TClassTable[] { _LigVte };
        }

        /// <summary>2: the payments do not balance the lines.</summary>
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            var codes = new List<int>();
            // Exact decimal comparison: lines of 80 and 54 with one payment of 134 give an empty
            // list, while a one-cent gap adds code 2.
            if (GetModRegs().Sum(m => m.Rg) != GetTotalDetail())
                codes.Add(2);
            return codes;
        }

        /// <summary>The ticket discount is spread over the lines, then each line keeps its total in pvtttc.</summary>
        public override void Sauvegarde(ContexteMetier ContexteMetier)
        {
            // The discount must be spread before the copy below; once pvtttc is filled, PVT
            // returns the stored value instead of recomputing price times quantity.
            Calcule_Remise_Article();
            foreach (DetVte _DetVte in GetDetVtes())
                _DetVte._DetVte["pvtttc"] = _DetVte.PVT;
            base.Sauvegarde(ContexteMetier);
        }

        public static MetierDebit LoadLigVte(ContexteMetier ContexteMetier, long NoLigVte)
        {
            var md = new MetierDebit(ContexteMetier);
            // The day and the card are loaded only when the read leaves the ticket out of creation
            // mode.
            md._LigVte.Read(ContexteMetier, NoLigVte);
            if (!md.IsCreation())
            {
                md._MetierJourneeVente = MetierJourneeVente.LoadEntVte(ContexteMetier, (long)md._LigVte["no_entvte"], true, true);
                // The card is added only when no_carte is set, since the long cast cannot take a
                // null.
                if (md._LigVte["no_carte"] != null)
                    md.AddCarte(ContexteMetier, (long)md._LigVte["no_carte"]);
            }
            return md;
        }

        /// <summary>The saved tickets that carry this tag.</summary>
        public static List<MetierDebit> LoadTag(ContexteMetier ContexteMetier, string Tag)
        {
            // Tickets come back in key order, each loaded on its own by LoadLigVte together with
            // its day; an unknown tag gives an empty list.
            return ContexteMetier.SqlQueryListInt64("SELECT no_ligvte FROM ligvte WHERE tag = @p0 ORDER BY no_ligvte", Tag).Select(no => LoadLigVte(ContexteMetier, no)).ToList();
        }

        public long GetVendeur()
        {
            // The cast throws when no_vendeur is null; the linking constructor always sets it.
            return (long)_LigVte["no_vendeur"];
        }

        public DateTime Heure
        {
            // The getter throws while heure is still null.
            get { return (DateTime)_LigVte["heure"]; }
            set { _LigVte["heure"] = value; }
        }

        public void SetLigVteTagMeta(string TagMeta) { _LigVte["tagmeta"] = TagMeta; }
        public void SetLigVteTag(string Tag) { _LigVte["tag"] = Tag; }
        public void SetLigVteLibelle(string Libelle) { _LigVte["libelle"] = Libelle; }

        /// <summary>No promotion rule exists here: the ticket discount is spread over the lines as they stand.</summary>
        public void ValidePromo(bool Force)
        {
            Calcule_Remise_Article();
        }

        /// <summary>The line takes the quarantine of its model or of its sub-family.</summary>
        public void Filetrage(ContexteMetier ContexteMetier, DetVte DetVte)
        {
            // A missing model, sub-family or quarantine value counts as 0.
            var modele = (int?)DetVte._DetVte.GetTable("critmod").GetTable("modele")["quarantaine"] ?? 0;
            var rfs = (int?)DetVte._DetVte.GetTable("vterfs")["quarantaine"] ?? 0;
            // The larger of the two wins: model 0 and sub-family 3 give 3. When both are 0 the
            // line's own quarantine is left as it is, not reset.
            if (Math.Max(modele, rfs) != 0)
                DetVte._DetVte["quarantaine"] = Math.Max(modele, rfs);
        }

        public List<ModReg> GetModRegs()
        {
            // Only rows in A_Afficher are wrapped, with new wrappers on each call; each wrapper
            // keeps a reference to its row, so changes through it reach the ticket.
            return _LigVte.GetTables("payments").A_Afficher.Select(t => new ModReg(t)).ToList();
        }

        /// <summary>The first payment of that behaviour, Sauf left out.</summary>
        public ModReg RechercherReg(ComportementReglement Comportement, ModReg Sauf)
        {
            // Rows are compared by reference, so Sauf leaves out only that very payment, even if
            // another has the same type and amount; a null Sauf leaves out nothing.
            return GetModRegs().FirstOrDefault(m => m.Comportement == Comportement && (Sauf == null || m._Payment != Sauf._Payment));
        }

        /// <summary>The ticket discount: the RU payments, Sauf left out.</summary>
        public decimal RechercherRemise(ModReg Sauf)
        {
            // Adds up every payment of Remise behaviour; 0 when there is none.
            return GetModRegs().Where(m => m.Comportement == ComportementReglement.Remise && (Sauf == null || m._Payment != Sauf._Payment)).Sum(m => m.Rg);
        }

        /// <summary>A payment of the reglement of that type; null when the type does not exist.</summary>
        public ModReg AddModReg(string TypeReg, decimal? Rg)
        {
            // type_reg is matched case-insensitively, and the query reads a single match even when
            // several exist.
            var no = _ContexteMetier.SQLReader("SELECT no_reglement FROM reglement WHERE lower(type_reg) = lower(@p0) LIMIT 1", TypeReg);
            // The return happens before any row is added, so an unknown type leaves the ticket
            // unchanged.
            if (no == null)
                return null;
            var payment = _LigVte.GetTables("payments").AddNewClassTable();
            // The reglement key is set before the wrapper is built, so Comportement and TypeReg
            // can follow it to the reglement row.
            payment["no_reglement"] = no;
            var modReg = new ModReg(payment);
            // A null amount is stored as 0, so the Rg getter's decimal cast never meets a null.
            modReg.Rg = Rg ?? 0;
            return modReg;
        }

        public string InfoVente()
        {
            // One text line per article, as "code xqty = total", followed by one per payment, as
            // "type amount".
            var lignes = GetDetVtes().Select(d => $"{d.Code} x{d.QT_Vte} = {d.PVT}").Concat(GetModRegs().Select(m => $"{m.TypeReg} {m.Rg}"));
            return $"Ticket {_LigVte["no_ligvte"]} : total {GetTotalDetail()}, réglé {GetModRegs().Sum(m => m.Rg)}\n" + string.Join("\n", lignes);
        }

        /// <summary>A payment of the ticket (payments row).</summary>
        public class ModReg
        {
            /// <summary>
            /// Internal so that MetierDebit can compare payments by their underlying row.
            /// </summary>
            internal readonly TClassTable _Payment;

            public ModReg(TClassTable Payment) { _Payment = Payment; }

            /// <summary>
            /// A missing comportement reads as 0 cast to the enumeration.
            /// </summary>
            public ComportementReglement Comportement { get { return (ComportementReglement)((int?)_Payment.GetTable("reglement")["comportement"] ?? 0); } }
            public string TypeReg { get { return (string)_Payment.GetTable("reglement")["type_reg"]; } }
            /// <summary>
            /// The getter throws when rg is null; AddModReg always fills it.
            /// </summary>
            public decimal Rg { get { return (decimal)_Payment["rg"]; } set { _Payment["rg"] = value; } }
            public string TransacId { get { return (string)_Payment["transacid"]; } set { _Payment["transacid"] = value; } }
            public bool TagValide { get { return (bool)_Payment["tagvalide"]; } }
            public bool Desactivation { get { return (bool)_Payment["desactivation"]; } }

            /// <summary>The gift voucher set on this payment, null when there is none.</summary>
            public MetierCarteClient.InfoCadeaux InfoCadeaux
            {
                get
                {
                    // A null bon_cheque is the marker for "no voucher"; a null value given to the
                    // setter writes nulls back.
                    if (_Payment["bon_cheque"] == null)
                        return null;
                    return new MetierCarteClient.InfoCadeaux { cheque = (bool)_Payment["bon_cheque"], Montant = (decimal?)_Payment["bon_montant"], Pourcentage = (decimal?)_Payment["bon_pourcentage"], Point = (int)_Payment["bon_point"] };
                }
                set
                {
                    _Payment["bon_cheque"] = value?.cheque;
                    _Payment["bon_montant"] = value?.Montant;
                    _Payment["bon_pourcentage"] = value?.Pourcentage;
                    // bon_point gets 0 rather than null, so the getter's int cast keeps working.
                    _Payment["bon_point"] = value?.Point ?? 0;
                }
            }
        }

        public partial class DetVte
        {
            /// <summary>
            /// The ticket is kept because PvUHT needs its parameters for rounding.
            /// </summary>
            public DetVte(MetierDebit MetierDebit, TClassTable DetVte)
            {
                _MetierDebit = MetierDebit;
                _DetVte = DetVte;
            }

            public int QT_Vte { get { return (int)_DetVte["qt_vte"]; } set { _DetVte["qt_vte"] = value; } }
            public decimal PV { get { return (decimal)_DetVte["pv"]; } set { _DetVte["pv"] = value; } }
            public decimal PVS { get { return (decimal)_DetVte["pvs"]; } set { _DetVte["pvs"] = value; } }
            public decimal? PVUSaisie { get { return (decimal?)_DetVte["pvusaisie"]; } set { _DetVte["pvusaisie"] = value; } }
            public decimal Taxe1 { get { return (decimal)_DetVte["taxe1"]; } set { _DetVte["taxe1"] = value; } }
            public StatutVte Statut { get { return (StatutVte)(int)_DetVte["statut"]; } set { _DetVte["statut"] = (int)value; } }
            public bool Defectueux { get { return (bool)_DetVte["defectueux"]; } set { _DetVte["defectueux"] = value; } }
            public bool VenteEnPoint { get { return (bool)_DetVte["venteenpoint"]; } set { _DetVte["venteenpoint"] = value; } }
            public int GroupeEdit { get { return (int)_DetVte["groupe_edit"]; } set { _DetVte["groupe_edit"] = value; } }
            public decimal RemiseTTC { get { return (decimal)_DetVte["remisettc"]; } set { _DetVte["remisettc"] = value; } }
            public decimal RemiseAutoRu { get { return (decimal)_DetVte["remiseautoru"]; } set { _DetVte["remiseautoru"] = value; } }

            /// <summary>A price without tax; the price with tax follows from the line's rate.</summary>
            public decimal PvUHT
            {
                // A null pvuht reads as 0.
                get { return (decimal?)_DetVte["pvuht"] ?? 0; }
                set
                {
                    _DetVte["pvuht"] = value;
                    // Taxe1 is multiplied in, so it must hold a multiplier: 100.00 without tax at
                    // 1.20 gives PV 120.00, rounded to TailleDecimal places.
                    PV = Math.Round(value * Taxe1, _MetierDebit._ParamsValues.LocalComportement.TailleDecimal);
                }
            }

            public bool IsSoldeOrPromo
            {
                get { return Statut == StatutVte.AvecPrixSolde || Statut == StatutVte.AvecPrixPromo; }
            }

            /// <summary>The unit price in force: 0 when offered, else the entered price, the sale or promotion price, the catalogue price.</summary>
            private decimal _PrixUnitaire
            {
                get
                {
                    // An offered line is priced 0 whatever was entered.
                    if (Statut == StatutVte.Offert)
                        return 0;
                    // The entered price wins. Otherwise a sale or promotion status uses PVS, but
                    // only when it is non-zero: promotion, PVS 35, PV 40 gives 35, while PVS 0
                    // falls back to 40.
                    return PVUSaisie ?? (IsSoldeOrPromo && PVS != 0 ? PVS : PV);
                }
            }

            /// <summary>The line total: the unit price in force times the quantity, unless it was set.</summary>
            public decimal PVT
            {
                // A stored pvtttc wins; otherwise unit price 40 times quantity 2 gives 80.
                get { return (decimal?)_DetVte["pvtttc"] ?? _PrixUnitaire * QT_Vte; }
                set { _DetVte["pvtttc"] = value; }
            }

            /// <summary>What the line gives off its catalogue price; nothing for a line with no catalogue price.</summary>
            public decimal RemiseArtTTC
            {
                // Catalogue price 60, quantity 1 and total 54 give 6; a total above the catalogue
                // value gives a negative figure.
                get { return PV == 0 ? 0 : PV * QT_Vte - PVT; }
            }

            /// <summary>The gift points of the line, null when it is no gift.</summary>
            public MetierCarteClient.InfoCadeaux InfoCadeaux
            {
                // A null pointcadeau means the line is no gift; setting null clears it.
                get { return _DetVte["pointcadeau"] == null ? null : new MetierCarteClient.InfoCadeaux { Point = (int)_DetVte["pointcadeau"] }; }
                set { _DetVte["pointcadeau"] = value?.Point; }
            }

            public string LibMarque
            {
                // Follows critmod, then modele, then marque to reach the brand name.
                get { return (string)_DetVte.GetTable("critmod").GetTable("modele").GetTable("marque")["nom"]; }
            }

            public string Categorie1
            {
                get { return (string)_DetVte.GetTable("critmod").GetTable("classification")["libelle"]; }
            }

            public void SetVendeur(long NoVendeur)
            {
                _DetVte["no_vendeur"] = NoVendeur;
            }

            public void Remove()
            {
                _DetVte.Delete();
            }

            /// <summary>Keeps the line's label in libelleproduit, where FormatDescriptif reads it.</summary>
            internal void _AffecteLibelleProduit(ContexteMetier ContexteMetier)
            {
                // Upsert on the label: DO UPDATE writes back the same value so that RETURNING
                // gives the key even when the label already exists, which DO NOTHING would not do.
                var no = ContexteMetier.SQLReader("INSERT INTO libelleproduit (libelle) VALUES (@p0) ON CONFLICT (libelle) DO UPDATE SET libelle = EXCLUDED.libelle RETURNING no_libelleproduit", _FormatDescriptif());
                // Loads the row with that key into the line's libelleproduit table.
                _DetVte.GetTable("libelleproduit").Read(ContexteMetier, no);
            }
        }
    }
}
