/*
 * Manages the lines of a sale and the loyalty-card rewards attached to it. The AddDetail overloads
 * look up an article from a code, an article number, a model and size pair or a sub-family. They
 * then add a detvte row and fill it with taxes, quantity, price and a sale or promo price chosen
 * from the action and from database price functions. Totals, point counts and discount spreading
 * all re-read the lines through GetDetVtes. That call rebuilds _DicVte and deletes quarantined
 * rows each time. Rewards are kept on lines and on the cheque-type payment found by RechercherReg.
 */
using System;
using System.Data;
using System.Collections.Generic;
using RepMetier;
using TemplateObjet.ParamsControl;
using logger;
using TemplateObjet;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using torbeZo;
using TAction = ralrifen_GestionStock.QueVeuxTu.TAction;

namespace evroBex
{
	/// <summary>
	/// Empetre les débit
	/// </summary>
	public partial class MetierDebit : CMetier
	{
        /// <summary>
        /// Returns at once for a non-member card. All four queries run before the lock, so the lock
        /// is held only while the cached lists are swapped, and the four fields are replaced
        /// together for any code that also locks on this instance.
        /// </summary>
        private void _LectureBonEtCarteCP(
      ContexteMetier ContexteMetier,
      MetierCarteClient MetierCarteClient,
      DateTime? date_vte)
        {
            if (!MetierCarteClient.IsMembre())
                return;
            // With no date the meta card is not reloaded, so GetMetaCartNoMembres returns the
            // numbers from the previous load, and LoadTicketRecent receives the null date.
            if (date_vte.HasValue)
                MetierCarteClient.LoadMetaCarte(ContexteMetier, date_vte.Value);

            var listeBons = this.LoadListeBons(ContexteMetier, MetierCarteClient.GetMetaCartNoMembres());

            var enComptes = this.LoadEnComptes(ContexteMetier, MetierCarteClient.GetMetaCartNoMembres());

            var ticketRecent = this.LoadTicketRecent(ContexteMetier, date_vte, MetierCarteClient.GetMetaCartNoMembres());

            var listCpcarte = this.LoadListCPCarte(ContexteMetier, MetierCarteClient.GetMetaCartNoMembres());
            lock (this)
            {
                this._ListeBons = listeBons;
                this._EnComptes = enComptes;
                this._ListeCPCarte = listCpcarte;
                this._ListRecent = ticketRecent;
            }
        }

        /// <summary>
		/// Donne le total des points utilisabale pour la carte client
		/// </summary>
		/// <returns></returns>
		public Int32 GetTotalPoint()
		{
			// Returns 0 when there is no card or the card action is neither Permanente nor
			// Tournante. For Tournante the floating points left at the sale date are added, e.g.
			// _Totalpoint 120 plus 30 remaining gives 150.
			Int32 TotalPoint = 0;
			if (IsCarte())
			{
				switch (MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().ActionCarte)
				{
					case TypeCarte.Permanente:
						return _Totalpoint;
					case TypeCarte.Tournante:
						return (_Totalpoint + (MetierCarteClient.GetMetaCartePointFlottantRestant(_MetierJourneeVente.GetEntVteDateVte())));
				}
			}
			return TotalPoint;
		}
		
		/// <summary>
		/// Donne le total des points utilisées
		/// </summary>
		/// <returns></returns>
		public Int32 GetTotalPointUse()
		{
			// Each gift line costs its quantity times its points, e.g. 2 × 50 = 100, and a
			// returned line with quantity -1 gives points back. Each call re-runs GetDetVtes with
			// its side effects.
			Int32 TotalPoint = 0;
			if (IsCarte())
			{
				foreach (DetVte Lig in GetDetVtes())
				{
					if (Lig.InfoCadeaux != null) TotalPoint += (Lig.QT_Vte * Lig.InfoCadeaux.Point);
				}
				
				ModReg Bon = RechercherReg(ComportementReglement.Cheque, null);
				if (Bon != null && Bon.InfoCadeaux != null)
				{
					// The voucher's points count when it was set as a cheque voucher, even if not
					// validated, or else when it is active and validated.
					if (Bon.InfoCadeaux.cheque || ((!Bon.Desactivation) && Bon.TagValide))
					{
						TotalPoint += Bon.InfoCadeaux.Point;
					}
				}
			}
			return TotalPoint;
		}
		/// <summary>
		/// Donne le total en quantité de cadeaux offerts
		/// </summary>
		/// <returns></returns>
		public Int32 GetTotalArticleCadeaux()
		{
			// Counts quantities of every line carrying a reward, with or without a card, so
			// returned gift lines subtract.
			Int32 TotalCadeau = 0;
			foreach (DetVte Lig in GetDetVtes())
			{
				if (Lig.InfoCadeaux != null) TotalCadeau += Lig.QT_Vte;
			}
			return TotalCadeau;
		}
		
		/// <summary>
		/// Donne le total en euro Des cadeaux (bon)
		/// </summary>
		/// <returns></returns>
		public Decimal GetTotalMontanBonCadeaux()
		{
			// Gives 0 unless a cheque payment exists with a validated reward holding an amount.
			Decimal Total = new Decimal();
			ModReg Bon = RechercherReg(ComportementReglement.Cheque, null);
			if (Bon != null && Bon.InfoCadeaux != null)
			{
				if (Bon.TagValide && Bon.InfoCadeaux.Montant != null) Total += Bon.InfoCadeaux.Montant.Value;
			}
			return Total;
		}
		
		/// <summary>
		/// Donne le Promo en pourcent des cadeaux bons
		/// </summary>
		/// <returns></returns>
		public Decimal GetTotalP100BonCadeaux()
		{
			// Same rule as the amount: 0 unless the reward is validated and holds a percentage,
			// which is returned as is.
			Decimal Total = new Decimal();
			ModReg Bon = RechercherReg(ComportementReglement.Cheque, null);
			if (Bon != null && Bon.InfoCadeaux != null)
			{
				if (Bon.InfoCadeaux.Pourcentage != null && Bon.TagValide) Total = Bon.InfoCadeaux.Pourcentage.Value;
			}
			return Total;
		}
		
		/// <summary>
		/// Only the reward is detached; the cheque payment itself stays. Without such a payment
		/// nothing happens.
		/// </summary>
		public void RemoveCadeauBon()
		{
			ModReg Reglement = RechercherReg(ComportementReglement.Cheque, null);
			if (Reglement != null && Reglement.InfoCadeaux != null)
			{
				Reglement.InfoCadeaux = null;
			}
		}
		
		/// <summary>
		/// Needs an existing cheque payment, else nothing changes. An amount takes priority over a
		/// percentage, and with neither the reward is cleared. The new reward is flagged cheque,
		/// which makes IsBonCadeaux true and counts its points in GetTotalPointUse without
		/// validation.
		/// </summary>
		public void AddCadeauBonEnFin(Decimal? montant = null, Decimal? P100 = null)
		{
			MetierCarteClient.InfoCadeaux Bon = new MetierCarteClient.InfoCadeaux();
			ModReg Reglement = RechercherReg(ComportementReglement.Cheque, null);
			if (Reglement == null) return;
			if (montant != null)
			{
				Bon.Montant = montant;
				Bon.cheque = true;
				Reglement.InfoCadeaux = Bon;
				return;
			}
			if (P100 != null)
			{
				Bon.Pourcentage = P100;
				Bon.cheque = true;
				Reglement.InfoCadeaux = Bon;
				return;
			}
			Reglement.InfoCadeaux = null;
		}
		
		/// <summary>
		/// Verifier si un cadeaux est en cours
		/// </summary>
		/// <returns></returns>
		public bool IsCadeauxEnCours()
		{
			// Only checked when a card is present: any line with a reward, or a cheque reward
			// holding an amount or a percentage, returns true.
			if (IsCarte())
			{
				foreach (DetVte Lig in GetDetVtes())
				{
					if (Lig.InfoCadeaux != null) return true;
				}
				ModReg Bon = RechercherReg(ComportementReglement.Cheque, null);
				if (Bon != null && Bon.InfoCadeaux != null)
				{
					if (Bon.InfoCadeaux.Montant != null || Bon.InfoCadeaux.Pourcentage != null) return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Unlike IsCadeauxEnCours, no card is required; only the cheque flag of the payment's
		/// reward is tested.
		/// </summary>
		public bool IsBonCadeaux()
		{
			ModReg Bon = RechercherReg(ComportementReglement.Cheque, null);
			if (Bon != null && Bon.InfoCadeaux != null && Bon.InfoCadeaux.cheque) return true;
			return false;
		}
		
		/// <summary>
		/// Donne les information cadeaux de la carte client (Récompenses Carte)
		/// </summary>
		/// <returns></returns>
		public List<MetierCarteClient.InfoCadeaux> GetCadeaux()
		{
			// The card's rewards are copied into a new list. For a Permanente card a cheque
			// voucher is added as a fresh object with Point -1. Editing that entry does not change
			// the payment's own reward.
			List<MetierCarteClient.InfoCadeaux> Cadeaux = new List<MetierCarteClient.InfoCadeaux>();
			if (IsCarte())
			{
				Cadeaux.AddRange(MetierCarteClient.Cadeaux);
				//Ajoute les bon cadeaux en tant que cadeaux pour permettre la modification depuis le panel des bon cadeaux
				if (MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.Permanente)
				{
					ModReg Bon = RechercherReg(ComportementReglement.Cheque, null);
					if (Bon != null && Bon.InfoCadeaux != null)
					{
						if (Bon.InfoCadeaux.cheque)
						{
							MetierCarteClient.InfoCadeaux Cadeau = new MetierCarteClient.InfoCadeaux();
							Cadeau.Pourcentage = Bon.InfoCadeaux.Pourcentage;
							Cadeau.Montant = Bon.InfoCadeaux.Montant;
							Cadeau.Point = -1;
							Cadeau.cheque = true;
							Cadeaux.Add(Cadeau);
						}
					}
				}
			}
			return Cadeaux;
		}
		
		/// <summary>
		/// Trie de la liste de cartes dans différente catégory
		/// </summary>
		/// <param name="Contexte"></param>
		/// <param name="Cartes"></param>
		/// <param name="CarteValide"></param>
		/// <param name="CarteMagasin"></param>
		/// <param name="AutreCarte"></param>
		public void TriDesCarte(ContexteMetier Contexte, List<MetierCarteClient> Cartes, out List<MetierCarteClient> CarteValide, out List<MetierCarteClient> CarteMagasin, out List<MetierCarteClient> AutreCarte)
		{
            
			// Delegates the sorting, passing the store number and sale date of the current sale
			// day.
			MetierCarteClient.TriDesCartes(Contexte, Cartes, out CarteValide, out CarteMagasin, out AutreCarte, _MetierJourneeVente.GetEntVteNoMagasin(), _MetierJourneeVente.GetEntVteDateVte());
		}
		
		/// <summary>
		/// Verifie si une carte est valide pour le magasin en cours
		/// </summary>
		/// <returns></returns>
		public bool IsCarteValide()
		{
			// The && short-circuit keeps MetierCarteClient untouched when there is no card.
			return ((IsCarte()) && MetierCarteClient.IsCarteValide(MetierJourneeVente.GetEntVteNoMagasin(), MetierJourneeVente.GetEntVteDateVte()));
		}

        /// <summary>
        /// Every call clears and rebuilds _DicVte, summing quantities per article number. For
        /// example, lines of article 42 with quantities 2 and -1 give _DicVte[42] = 1. Lines
        /// without a keyed article or marked for deletion are still returned but are not counted in
        /// the dictionary.
        /// </summary>
        public List<DetVte> GetDetVtes()
        {
            List<DetVte> list = new List<DetVte>();
            this._DicVte.Clear();
            // Only rows in A_Afficher are visited.
            var lignes = ((TClassTable)this._LigVte.GetTables("detvte")).A_Afficher;
            foreach (TClassTable e in lignes)
            {
                if (((TypeQuarantaine)e["quarantaine"]) == TypeQuarantaine.Aucun)
                {
                    var detVte = new MetierDebit.DetVte(this, e);
                    list.Add(detVte);
                    var article = e.GetTable("article");

                    if (!article.IsPrimaryKey || ((OpMaj)e["maj"]) == OpMaj.Suppression)
                        continue;
                    long key = (long)article["no_article"];
                    if (_DicVte.ContainsKey(key))
                    {
                        _DicVte[key] += detVte.QT_Vte;
                    }
                    else
                    {
                        _DicVte.Add(key, detVte.QT_Vte);
                    }
                }
                else
                {
                    // Quarantined rows are deleted from the table and left out of the result, so
                    // reading the lines changes the sale.
                    e.Delete();
                }
            }

            return list;
        }
		
		/// <summary>
		/// Finds the model, size and lowest type-0 code of the article. If no article row is found
		/// the callback does not run, leaving 0, 0 and a null code. The article number is passed
		/// on, so the core overload skips its own article lookup.
		/// </summary>
		public DetVte AddDetail(ContexteMetier ContexteMetier, long No_Article, TAction Action, int Qte = 1, Decimal? Pv = null)
		{
			long No_Critmod = 0;
			long No_LibTaille = 0;
			String _Code = null;
			
			// If no code of type 0 exists for the article, the line is added with an empty code.
			ContexteMetier.SQLReader(String.Format(@"SELECT a.no_critmod, a.no_libtaille, c.code 
                        FROM article as a LEFT JOIN critcode AS cc ON(a.no_critmod = cc.no_critmod and a.no_libtaille = cc.no_libtaille) LEFT JOIN code AS c ON(c.no_code = cc.no_code and c.type = {0}) WHERE a.no_article = {1} ORDER BY c.code LIMIT 1", 0, No_Article), delegate(SQLReaderResult data)
			{
				No_Critmod = data.DataReader.GetInt64(0);
				No_LibTaille = data.DataReader.GetInt64(1);
				_Code = data.DataReader.GetString(2);
			});
			
			return AddDetail(ContexteMetier, No_Critmod, No_LibTaille, No_Article, _Code, Action, Qte, Pv);
		}
		
		/// <summary>
		/// Spaces and leading zeros are stripped, so " 000123 " becomes "123". A blank or all-zero
		/// code throws. Quotes are doubled before the code goes into the SQL. Code types 0, 1 and 2
		/// are accepted. When nothing matches, both ids stay null and the line is built with no
		/// article and the default tax group.
		/// </summary>
		public DetVte AddDetail(ContexteMetier ContexteMetier, String Code, TAction Action, int Qte = 1, Decimal? Pv = null)
		{
			Code = Code.Trim().TrimStart(new Char[] {'0'});
			if (Code == "") throw new UEG_Exception(16777397);
			
			long? No_Critmod = null;
			long? No_LibTaille = null;
			
			ContexteMetier.SQLReader(String.Format(@"SELECT a.no_critmod, a.no_libtaille, c.code 
                        FROM article as a LEFT JOIN critcode AS cc ON(a.no_critmod = cc.no_critmod and a.no_libtaille = cc.no_libtaille) LEFT JOIN code AS c USING(no_code) WHERE (c.type = {1} or c.type = {2} or c.type = {3}) and c.code = '{0}' LIMIT 1", Code.Replace("'", "''"), 0, 1, 2), delegate(SQLReaderResult data)
			                         {
			                         	No_Critmod = data.DataReader.GetInt64(0);
			                         	No_LibTaille = data.DataReader.GetInt64(1);
			                         });
			
			return AddDetail(ContexteMetier, No_Critmod, No_LibTaille, Code, Action, Qte, Pv);
		}
		
		/// <summary>
		/// No article number is given, so the core overload resolves it from the model and size
		/// when both are set.
		/// </summary>
		public DetVte AddDetail(ContexteMetier ContexteMetier, long? No_Critmod, long? No_LibTaille, String Code = null, TAction Action = TAction.Vente, int Qte = 1, Decimal? Pv = null)
		{
			return AddDetail(ContexteMetier, No_Critmod, No_LibTaille, null, Code, Action, Qte, Pv);
		}

        /// <summary>
        /// The detvte row is created before any lookup, so it belongs to the sale even when no
        /// article is found.
        /// </summary>
        private DetVte AddDetail(ContexteMetier ContexteMetier, long? No_Critmod, long? No_LibTaille, long? no_article, String Code = null, TAction Action = TAction.Vente, int Qte = 1, Decimal? Pv = null)
        {
            var ligDetVte = this._LigVte.GetTables("detvte").AddNewClassTable();
            var noGroupeTaxe = 0L;
            if (No_Critmod.HasValue)
            {
                // Looks up the article of the current store with the model and size. The lowest
                // code of type 0 or 1 is taken, lowercased, only when the caller gave no code.
                if (No_LibTaille.HasValue && !no_article.HasValue)
                {
                    ContexteMetier.SQLReader(
                        $"SELECT a.no_article, min(co.code) FROM article as a LEFT JOIN critcode AS c ON(a.no_critmod = c.no_critmod and a.no_libtaille = c.no_libtaille) LEFT JOIN code as co USING(no_code) WHERE a.no_magasin = {this._MetierJourneeVente.GetEntVteNoMagasin()} AND a.no_critmod = {No_Critmod} AND a.no_libtaille = {No_LibTaille} and co.type <= 1 GROUP BY a.no_article",
                        (data =>
                        {
                            no_article = data.DataReader.GetInt64(0);
                            if (Code != null)
                                return;
                            Code = data.DataReader.GetString(1).ToLower();
                        }));
                }
                // The full article row is read when the number is known; otherwise only the size
                // row is loaded under article.
                if (no_article.HasValue)
                {
                    ligDetVte.GetTable("article").Read(ContexteMetier,
                        new[]
                        {
              new ChampWhere("article",$"article.no_article = {no_article.Value}", "", "")
                        });
                }
                else if (No_LibTaille.HasValue)
                {
                    ligDetVte.GetTable("article").GetTable("libtaille").Read(ContexteMetier,
                        new[]
                        {
              new ChampWhere("libtaille", $"libtaille.no_libtaille = {No_LibTaille.Value}", "", "")
                        });
                }
                // The model row gives the sub-family used to read vterfs and the tax group. The
                // collection number is copied onto the line.
                TClassTable critmod = ligDetVte.GetTable("critmod");
                critmod.Read(ContexteMetier,
                    new[]
                    {
            new ChampWhere("critmod",$"critmod.no_critmod = {No_Critmod}", "", "")
                    });
                TClassTable modele = critmod.GetTable("modele");
                ligDetVte.GetTable("vterfs").Read(ContexteMetier,
                    new[]
                    {
            new ChampWhere("vterfs",$"vterfs.no_sous_famille = {(long) modele["no_sous_famille"]}", "", "")
                    });
                noGroupeTaxe = (long)modele["no_groupe_taxe"];
                ligDetVte["no_collection"] = (long)critmod["no_collection"];
            }
            else
            {
                // Without a model the tax group comes from TaxeDefault. If that value cannot be
                // converted to a number, 16384 is used.
                try
                {
                    noGroupeTaxe = Convert.ToInt64(ContexteMetier.UserParams.LocalComportement.TaxeDefault);
                }
                catch
                {
                    noGroupeTaxe = 16384L;
                }
            }
            Decimal pvsProchain = new Decimal();
            Decimal pvsAncien = new Decimal();
            var detVte = new MetierDebit.DetVte(this, ligDetVte);
            detVte.SetVendeur(GetVendeur());
            // All tax fields come from the single group found above, through the current sale day.
            ligDetVte["taxe1"] = _MetierJourneeVente.GetTaxe(noGroupeTaxe);
            ligDetVte["taxe1_1"] = _MetierJourneeVente.GetTaxe1(noGroupeTaxe);
            ligDetVte["taxe1_2"] = _MetierJourneeVente.GetTaxe1_2(noGroupeTaxe);
            ligDetVte["taxe2"] = _MetierJourneeVente.GetTaxe2(noGroupeTaxe);
            ligDetVte["code_tva"] = _MetierJourneeVente.GetCodeTva(noGroupeTaxe);
            // Defaults before pricing: the given quantity, status SansPrix, not defective and no
            // automatic sale price.
            detVte.QT_Vte = Qte;
            detVte.Statut = StatutVte.SansPrix;
            detVte.Defectueux = false;
            ligDetVte["issoldeauto"] = false;
            ligDetVte["pvsauto"] = Decimal.Zero;
            // In this overload Filetrage runs before the article price is read; the sub-family
            // overload runs it last.
            Filetrage(ContexteMetier, detVte);
            if (no_article.HasValue)
            {
                ligDetVte.GetTable("article").Read(ContexteMetier,
                    new[]
                    {
            new ChampWhere("article", $"article.no_article = {no_article}", "", "")
                    });
                // A store priced before tax fills PvUHT from pvaht, 0 when null. Otherwise PV is
                // taken from pva.
                if (_MetierJourneeVente._MetierMagasin.GetMagasinEnPvht())
                {
                    detVte.PvUHT = ligDetVte.GetTable("article")["pvaht"] != null
                        ? (Decimal)ligDetVte.GetTable("article")["pvaht"]
                        : Decimal.Zero;
                }
                else
                {
                    detVte.PV = (Decimal)ligDetVte.GetTable("article")["pva"];
                }
                // Flags are tested in order, so a value holding both Solde and Promo bits reads
                // the sale prices. Solde and Promo only fetch the next and previous prices here;
                // the switch below applies them.
                if ((Action & TAction.Solde) == TAction.Solde)
                {
                    pvsProchain = this.PVS_P(ContexteMetier, no_article.Value, false);
                    pvsAncien = this.PVS_A(ContexteMetier, no_article.Value, false);
                }
                else if ((Action & TAction.Promo) == TAction.Promo)
                {
                    pvsProchain = this.PVS_P(ContexteMetier, no_article.Value, true);
                    pvsAncien = this.PVS_A(ContexteMetier, no_article.Value, true);
                }
                else if ((Action & TAction.Cadeau) == TAction.Cadeau)
                {
                    detVte.Statut = StatutVte.Offert;
                    detVte.PVS = Decimal.Zero;
                }
                else
                {
                    var pvsSolde = this.P_PVS(ContexteMetier, no_article.Value);
                    var pvsPromo = this.P_PVP(ContexteMetier, no_article.Value);
                    // When both a sale and a promo price exist, the lower one is kept and a tie
                    // keeps the sale. For example, sale 19.90 and promo 24.90 clear the promo,
                    // giving status AvecPrixSolde and pvsauto 19.90.
                    if (pvsSolde != Decimal.Zero && pvsPromo != Decimal.Zero)
                    {
                        if (pvsSolde <= pvsPromo)
                            pvsPromo = new Decimal();
                        else
                            pvsSolde = new Decimal();
                    }
                    if (pvsSolde != Decimal.Zero)
                    {
                        detVte.Statut = StatutVte.AvecPrixSolde;
                        detVte.PVS = pvsSolde;
                        // issoldeauto and pvsauto record that the price came from the automatic
                        // lookup.
                        ligDetVte["issoldeauto"] = true;
                        ligDetVte["pvsauto"] = pvsSolde;
                    }
                    else if (pvsPromo != Decimal.Zero)
                    {
                        detVte.Statut = StatutVte.AvecPrixPromo;
                        detVte.PVS = pvsPromo;
                        ligDetVte["issoldeauto"] = true;
                        ligDetVte["pvsauto"] = pvsPromo;
                    }
                }
            }
            else if ((Action & TAction.Cadeau) == TAction.Cadeau)
            {
                detVte.Statut = StatutVte.Offert;
                detVte.PVS = Decimal.Zero;
            }
            // The code is stored trimmed; a null code stays null.
            ligDetVte["code"] = Code?.Trim();
            ligDetVte["pvs_p"] = pvsProchain;
            ligDetVte["pvs_a"] = pvsAncien;
            // An explicit price replaces the article price in the same before-tax or with-tax
            // mode. It does not touch the sale price.
            if (Pv.HasValue)
            {
                if (_MetierJourneeVente._MetierMagasin.GetMagasinEnPvht()) detVte.PvUHT = Pv.Value;
                else detVte.PV = Pv.Value;
            }
            // The time is stored in UTC.
            ligDetVte["heure"] = DateTime.UtcNow;
            detVte.GroupeEdit = _GroupeEdit;
            // Unlike the flag tests above, this switch matches exact values. A value matching no
            // case keeps the quantity and status set earlier. Every return case forces the
            // quantity to -1 whatever Qte was, so Qte 3 with Retour gives -1.
            switch (Action)
            {
                case TAction.Retour:
                    detVte.QT_Vte = -1;
                    break;
                case TAction.Solde:
                    // A price already set by the automatic lookup is kept. Otherwise the next
                    // price comes first for a sale, and the previous price comes first for a return.
                    if (!detVte.IsSoldeOrPromo)
                    {
                        if (pvsProchain != Decimal.Zero)
                            detVte.PVS = pvsProchain;
                        else if (pvsAncien != Decimal.Zero)
                            detVte.PVS = pvsAncien;
                    }
                    detVte.Statut = StatutVte.AvecPrixSolde;
                    break;
                // For returns the previous price is tried first, then the next one.
                case TAction.RetourSolde:
                    if (!detVte.IsSoldeOrPromo)
                    {
                        if (pvsAncien != Decimal.Zero)
                            detVte.PVS = pvsAncien;
                        else if (pvsProchain != Decimal.Zero)
                            detVte.PVS = pvsProchain;
                    }
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.AvecPrixSolde;
                    break;
                case TAction.Promo:
                    if (!detVte.IsSoldeOrPromo)
                    {
                        if (pvsProchain != Decimal.Zero)
                            detVte.PVS = pvsProchain;
                        else if (pvsAncien != Decimal.Zero)
                            detVte.PVS = pvsAncien;
                    }
                    detVte.Statut = StatutVte.AvecPrixPromo;
                    break;
                case TAction.RetourPromo:
                    if (!detVte.IsSoldeOrPromo)
                    {
                        if (pvsAncien != Decimal.Zero)
                            detVte.PVS = pvsAncien;
                        else if (pvsProchain != Decimal.Zero)
                            detVte.PVS = pvsProchain;
                    }
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.AvecPrixPromo;
                    break;
                // A plain defective return keeps whatever status the automatic lookup set.
                case TAction.RetourDefectueux:
                    detVte.QT_Vte = -1;
                    detVte.Defectueux = true;
                    break;
                case TAction.RetourDefectueuxSolde:
                    if (!detVte.IsSoldeOrPromo)
                    {
                        if (pvsAncien != Decimal.Zero)
                            detVte.PVS = pvsAncien;
                        else if (pvsProchain != Decimal.Zero)
                            detVte.PVS = pvsProchain;
                    }
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.AvecPrixSolde;
                    detVte.Defectueux = true;
                    break;
                case TAction.RetourDefectueuxPromo:
                    if (!detVte.IsSoldeOrPromo)
                    {
                        if (pvsAncien != Decimal.Zero)
                            detVte.PVS = pvsAncien;
                        else if (pvsProchain != Decimal.Zero)
                            detVte.PVS = pvsProchain;
                    }
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.AvecPrixPromo;
                    detVte.Defectueux = true;
                    break;
                case TAction.Offert:
                    detVte.Statut = StatutVte.Offert;
                    break;
                case TAction.RetourOffert:
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.Offert;
                    break;
                case TAction.RetourDefectueuxOffert:
                    detVte.QT_Vte = -1;
                    detVte.Statut = StatutVte.Offert;
                    detVte.Defectueux = true;
                    break;
                // Points sales keep the given quantity and only set the flag; the return variant
                // also forces -1.
                case TAction.VenteEnPoint:
                    detVte.VenteEnPoint = true;
                    break;
                case TAction.RetourVenteEnPoint:
                    detVte.QT_Vte = -1;
                    detVte.VenteEnPoint = true;
                    break;
            }
            // The label and ValidePromo(false) run once every price, status and quantity is set.
            detVte._AffecteLibelleProduit(ContexteMetier);
            ValidePromo(false);
            return detVte;
        }
		
		/// <summary>
		/// Adds a line with no article. The tax group comes from the sub-family's vterfs row,
		/// falling back to TaxeDefault or 16384. The price is stored as PVUSaisie, and code, pvs_p
		/// and pvs_a are set to null rather than 0.
		/// </summary>
		public DetVte AddDetail(ContexteMetier ContexteMetier, long? No_Sous_Famille, int Qte = 1, Decimal? Pv = null)
		{
			TClassTable _LigDetVte = _LigVte.GetTables("detvte").AddNewClassTable();

            long? NoGroupeTaxe = null;

			if (No_Sous_Famille != null)
			{
				_LigDetVte.GetTable("vterfs").Read(ContexteMetier, new[] { new ChampWhere("vterfs", "vterfs.no_sous_famille = " + No_Sous_Famille, "", "") });
				NoGroupeTaxe = (long?)_LigDetVte.GetTable("vterfs")["no_groupe_taxe"];
            }
			if (NoGroupeTaxe == null)
			{
				try
				{
					NoGroupeTaxe = Convert.ToInt64(ContexteMetier.UserParams.LocalComportement.TaxeDefault);
				}
				catch
				{
					NoGroupeTaxe = 16384;
				}
			}
			
			DetVte _DetVte = new DetVte(this, _LigDetVte);
			_DetVte.SetVendeur(GetVendeur());
			_LigDetVte["taxe1"] = _MetierJourneeVente.GetTaxe(NoGroupeTaxe.Value);
			_LigDetVte["taxe1_1"] = _MetierJourneeVente.GetTaxe1(NoGroupeTaxe.Value);
            _LigDetVte["taxe1_2"] = _MetierJourneeVente.GetTaxe1_2(NoGroupeTaxe.Value);
			_LigDetVte["taxe2"] = _MetierJourneeVente.GetTaxe2(NoGroupeTaxe.Value);
			_LigDetVte["code_tva"] = _MetierJourneeVente.GetCodeTva(NoGroupeTaxe.Value);
			_DetVte.QT_Vte = Qte;
			if (Pv != null) _DetVte.PVUSaisie = Pv.Value;
			
			_DetVte.Statut = StatutVte.SansPrix;
			_DetVte.Defectueux = false;
			_LigDetVte["issoldeauto"] = false;
            _LigDetVte["pvsauto"] = Decimal.Zero;
            _LigDetVte["code"] = null;
            _LigDetVte["pvs_p"] = null;
            _LigDetVte["pvs_a"] = null;
            
            _DetVte.GroupeEdit = _GroupeEdit;
			
			//Ajout le libelle produit si trouvée
			_DetVte._AffecteLibelleProduit(ContexteMetier);

            ValidePromo(false);
            
			// Here Filetrage runs after the label and ValidePromo, the reverse of the article
			// overload.
			Filetrage(ContexteMetier, _DetVte);
			return _DetVte;
		}

        /// <summary>
        /// Calls returnprochainsolde with the article, the sale date, the sale and promo flags
        /// (opposite values driven by Promo) and ReadFull. If the callback never runs, 0 is
        /// returned, and a 0 means no price for the callers.
        /// </summary>
        private Decimal PVS_P(ContexteMetier ContexteMetier, long no_article, bool Promo, bool ReadFull = false)
        {
            Decimal pvs = new Decimal();
            var Request = $"SELECT returnprochainsolde({no_article}, '{StringSQL.FormatSQLDate(this._MetierJourneeVente.GetEntVteDateVte())}' :: date, {!Promo}, {Promo}, {ReadFull}, true)";
            ContexteMetier.SQLReader(Request, delegate (SQLReaderResult data) { pvs = data.DataReader.GetDecimal(0); });
            return pvs;
        }

        /// <summary>
        /// Same call shape as PVS_P, against returnanciensolde for the previous price.
        /// </summary>
        private Decimal PVS_A(ContexteMetier ContexteMetier, long no_article, bool Promo, bool ReadFull = false)
        {
            Decimal pvs = new Decimal();
            var Request = $"SELECT returnanciensolde({no_article}, '{StringSQL.FormatSQLDate(this._MetierJourneeVente.GetEntVteDateVte())}' :: date, {!Promo}, {Promo}, {ReadFull}, true)";
            ContexteMetier.SQLReader(Request, delegate (SQLReaderResult data) { pvs = data.DataReader.GetDecimal(0); });
            return pvs;
        }

        /// <summary>
        /// Fixed flags true,false ask returnsolde for the current sale price; 0 means none.
        /// </summary>
        private Decimal P_PVS(ContexteMetier ContexteMetier, long no_article, bool ReadFull = false)
        {
            Decimal pvs = new Decimal();
            var Request = $"SELECT returnsolde({no_article}, '{StringSQL.FormatSQLDate(this._MetierJourneeVente.GetEntVteDateVte())}' :: date, true, false, {ReadFull}, true, '')";
            ContexteMetier.SQLReader(Request, delegate (SQLReaderResult data) { pvs = data.DataReader.GetDecimal(0); });
            return pvs;
        }

        /// <summary>
        /// Fixed flags false,true ask returnsolde for the current promo price.
        /// </summary>
        private Decimal P_PVP(ContexteMetier ContexteMetier, long no_article, bool ReadFull = false)
        {
            Decimal pvs = new Decimal();
            var Request = $"SELECT returnsolde({no_article}, '{StringSQL.FormatSQLDate(this._MetierJourneeVente.GetEntVteDateVte())}' :: date, false, true, {ReadFull}, true, '')";
            ContexteMetier.SQLReader(Request, delegate (SQLReaderResult data) { pvs = data.DataReader.GetDecimal(0); });
            return pvs;
        }
		
		/// <summary>
		/// Sums the line totals; returned lines with negative quantities lower it.
		/// </summary>
		public Decimal GetTotalDetail()
		{
			Decimal Detail = new Decimal();
			foreach (DetVte _DetVte in GetDetVtes())
			{
				Detail += _DetVte.PVT;
			}
			return Detail;
		}

		/// <summary>
		/// The net quantity, which is negative when returns outnumber sales.
		/// </summary>
		public Int32 GetTotalArticle()
		{
			int TotalArticle = 0;
			foreach (DetVte _DetVte in GetDetVtes())
			{
				TotalArticle += _DetVte.QT_Vte;
			}
			return TotalArticle;
		}
		
		/// <summary>
		/// Suppression des articles offert ainsi que des cadeaux
		/// </summary>
		private void ResetCadeaux()
		{
			// Every line carrying a reward is removed, then the cheque payment's reward is
			// cleared. The loop walks a separate list built by GetDetVtes.
			foreach (DetVte _DetVte in GetDetVtes())
			{
				if (_DetVte.InfoCadeaux != null) _DetVte.Remove();
			}
			
			ModReg _Reglement = RechercherReg(ComportementReglement.Cheque, null);
			if (_Reglement != null)
			{
				_Reglement.InfoCadeaux = null;
			}
		}
		
		/// <summary>
		/// Runs only while the sale is being created. The global discount, minus the automatic
		/// discounts already on the lines, is spread over non-zero lines in proportion to their
		/// totals.
		/// </summary>
		public void Calcule_Remise_Article()
		{
			if (IsCreation() == false) return;
			int tailleDecimal = _MetierJourneeVente._ParamsValues.LocalComportement.TailleDecimal;
			Decimal LaRemise = RechercherRemise(null);
			
			// With no global discount, both the spread and the automatic discounts are cleared on
			// every line.
			if (LaRemise == 0)
			{
				foreach (DetVte _DetVte in GetDetVtes())
				{
					_DetVte.RemiseTTC = 0;
					_DetVte.RemiseAutoRu = 0;
				}
			}
			else
			{
				
				Decimal ArtTotal = new Decimal();
				Decimal RemiseRu = new Decimal();
				List<DetVte> ListDetVtes = new List<DetVte>();
				foreach (DetVte _DetVte in GetDetVtes())
				{
					// Zero-total lines are cleared and kept out of the spread, so they never take
					// the rounding remainder.
					if (_DetVte.PVT == 0)
					{
						_DetVte.RemiseAutoRu = 0;
						_DetVte.RemiseTTC = 0;
					}
					else
					{
						ArtTotal += _DetVte.PVT;
						RemiseRu += _DetVte.RemiseAutoRu;
						ListDetVtes.Add(_DetVte);
					}
				}

                // Example: discount 10 with no automatic discounts, line totals 30 and 70: the
                // ratio is 0.1, the 30 line gets 3.00 and the 70 line gets 10 - 3 = 7.
                LaRemise = LaRemise - RemiseRu;
                {
					decimal calcule;
					// The sum can be 0 when positive and negative lines cancel. The ratio is then
					// 0 and the last line takes the whole remaining discount.
					if (ArtTotal != 0)
					{
						calcule = LaRemise / ArtTotal;
					}
					else
					{
						calcule = 0;
					}
					{
						Decimal Appliquee = new Decimal();
						// Sorting by absolute total puts the largest line last, and it absorbs the
						// rounding difference.
						ListDetVtes.Sort((x1, x2) => Math.Abs(x1.PVT).CompareTo(Math.Abs(x2.PVT)));
						foreach (DetVte _DetVte in ListDetVtes)
						{
							if (_DetVte != ListDetVtes[ListDetVtes.Count - 1])
							{
								_DetVte.RemiseTTC = Math.Round((_DetVte.PVT * calcule), tailleDecimal);
								
								Appliquee += _DetVte.RemiseTTC;
								// Each line's stored discount is its share plus its own automatic
								// discount.
								_DetVte.RemiseTTC = _DetVte.RemiseTTC + _DetVte.RemiseAutoRu;
							}
							else
							{
								_DetVte.RemiseTTC = LaRemise - Appliquee;
								_DetVte.RemiseTTC = _DetVte.RemiseTTC + _DetVte.RemiseAutoRu;
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// The share of line and global discounts in the gross amount of PV times quantity. For
		/// example, discounts of 30 on a gross of 200 give 15. A gross of 0 returns 0.
		/// </summary>
		public Decimal PourcentageRemiseTotal()
		{
			Decimal total = new Decimal();
			Decimal remiseTotal = new Decimal();
			foreach (DetVte _DetVte in GetDetVtes())
			{
				total += (_DetVte.PV * _DetVte.QT_Vte);
				remiseTotal += _DetVte.RemiseArtTTC + _DetVte.RemiseTTC;
			}
			if (total != 0)
			{
				return (remiseTotal / total) * 100;
			}
			return 0;
		}
	}
}
