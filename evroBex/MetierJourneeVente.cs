/*
 * Wraps one entvte row as the sales day of a store, a till and a date. AutoCreateVente finds the
 * existing day or prepares an unsaved new one, while LoadEntVte reads a day by its key. Tickets
 * come from CreateDebit and point back at this day. Tax rates are read from groupe_taxe rows,
 * cached per day instance and returned as multipliers. Cloture marks the day closed and saves it,
 * but only when it has an opening time.
 */
using System;
using System.Collections.Generic;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;

namespace evroBex
{
    /// <summary>
    /// A sales day of one store and till (entvte), its tax groups and its tickets.
    /// </summary>
    public class MetierJourneeVente : CMetier
    {
        /// <summary>
        /// Cloture returns these as int; DescriptionErreurCloture turns them back into text.
        /// </summary>
        public enum RetourCloture { Fermer = 0, NonOuverte = 1 }

        private TClassTable _EntVte;
        public MetierMagasin _MetierMagasin;
        /// <summary>
        /// Each tax group is read once per day instance and never refreshed afterwards.
        /// </summary>
        private readonly Dictionary<long, TClassTable> _GroupesTaxe = new Dictionary<long, TClassTable>();

        private MetierJourneeVente(ContexteMetier ContexteMetier)
        {
            Initialise(ContexteMetier);
            _MetierMagasin = new MetierMagasin(this);
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _EntVte = new TClassTables(Parent, new TRefTable("entvte"), ContexteCMetier);
            return new TClassTable[] { _EntVte };
        }

        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        /// <summary>The day of that store, till and date, or a new one, open from now.</summary>
        public static MetierJourneeVente AutoCreateVente(ContexteMetier ContexteMetier, DateTime DateVente, long NoMagasin, short Caisse, bool Creation, bool Ouverture)
        {
            var jrn = new MetierJourneeVente(ContexteMetier);
            // Only the date part is matched, and of several days the lowest key is taken.
            var no = ContexteMetier.SQLReader("SELECT no_entvte FROM entvte WHERE no_magasin = @p0 AND caisse = @p1 AND date_vte = @p2 ORDER BY no_entvte LIMIT 1", NoMagasin, Caisse, DateVente.Date);
            if (no != null)
                jrn._Lire(ContexteMetier, (long)no);
            else
            {
                // The new day is only filled in here, not saved; its opening time is the current
                // time.
                jrn._EntVte["no_magasin"] = NoMagasin;
                jrn._EntVte["caisse"] = Caisse;
                jrn._EntVte["date_vte"] = DateVente.Date;
                jrn._EntVte["ouverture"] = DateTime.Now;
            }
            return jrn;
        }

        public static MetierJourneeVente LoadEntVte(ContexteMetier ContexteMetier, long NoEntVte, bool Details, bool Verrou)
        {
            var jrn = new MetierJourneeVente(ContexteMetier);
            jrn._Lire(ContexteMetier, NoEntVte);
            return jrn;
        }

        private void _Lire(ContexteMetier ContexteMetier, long NoEntVte)
        {
            _EntVte.Read(ContexteMetier, NoEntVte);
        }

        internal TClassTable EntVte { get { return _EntVte; } }

        public MetierDebit CreateDebit(ContexteMetier ContexteMetier, long NoVendeur, bool Verrou = true)
        {
            return new MetierDebit(ContexteMetier, this, NoVendeur);
        }

        /// <summary>Closes the day; a day that was never opened cannot close.</summary>
        public int Cloture(ContexteMetier ContexteMetier)
        {
            // A day with no opening time returns NonOuverte without any change or save.
            if (_EntVte["ouverture"] == null)
                return (int)RetourCloture.NonOuverte;
            // Both flags are set, then the day is saved in the same call.
            _EntVte["cloture"] = true;
            _EntVte["findejournee"] = true;
            Sauvegarde(ContexteMetier);
            return (int)RetourCloture.Fermer;
        }

        public static string DescriptionErreurCloture(int retour)
        {
            // Gives an empty string for Fermer and for any other value.
            return retour == (int)RetourCloture.NonOuverte ? "Journée jamais ouverte" : "";
        }

        public long GetEntVteNoMagasin() { return (long)_EntVte["no_magasin"]; }
        public DateTime GetEntVteDateVte() { return (DateTime)_EntVte["date_vte"]; }
        public short GetEntVteCaisse() { return (short)_EntVte["caisse"]; }
        public int GetCodeMagasin() { return (int)_EntVte.GetTable("magasin")["code_magasin"]; }

        private TClassTable _GroupeTaxe(long NoGroupeTaxe)
        {
            if (!_GroupesTaxe.TryGetValue(NoGroupeTaxe, out var groupe))
            {
                // The group row is read on its own, with no parent table, and is kept in the
                // cache.
                var ligne = new TClassTables(null, new TRefTable("groupe_taxe"), new ContexteCMetier(_ContexteMetier));
                ligne.Read(_ContexteMetier, NoGroupeTaxe);
                _GroupesTaxe[NoGroupeTaxe] = groupe = ligne;
            }
            return groupe;
        }

        /// <summary>A rate of the tax group as a multiplier: 1.20 for 20 %.</summary>
        private decimal _Multiplicateur(long NoGroupeTaxe, string taux)
        {
            // A null rate gives 1, meaning no tax; a rate of 5.5 gives 1.055.
            return 1 + ((decimal?)_GroupeTaxe(NoGroupeTaxe)[taux] ?? 0) / 100;
        }

        public decimal GetTaxe(long NoGroupeTaxe) { return _Multiplicateur(NoGroupeTaxe, "taxe1"); }
        public decimal GetTaxe1(long NoGroupeTaxe) { return _Multiplicateur(NoGroupeTaxe, "taxe1_1"); }
        public decimal GetTaxe1_2(long NoGroupeTaxe) { return _Multiplicateur(NoGroupeTaxe, "taxe1_2"); }
        public decimal GetTaxe2(long NoGroupeTaxe) { return _Multiplicateur(NoGroupeTaxe, "taxe2"); }
        /// <summary>
        /// A missing code reads as 0.
        /// </summary>
        public int GetCodeTva(long NoGroupeTaxe) { return (int?)_GroupeTaxe(NoGroupeTaxe)["code_tva"] ?? 0; }

        /// <summary>The store of the sales day.</summary>
        public class MetierMagasin
        {
            private readonly MetierJourneeVente _Journee;
            public MetierMagasin(MetierJourneeVente journee) { _Journee = journee; }

            /// <summary>Whether the store prices without tax.</summary>
            public bool GetMagasinEnPvht()
            {
                // A null enpvht is taken as false.
                return (bool?)_Journee._EntVte.GetTable("magasin")["enpvht"] ?? false;
            }
        }
    }
}
