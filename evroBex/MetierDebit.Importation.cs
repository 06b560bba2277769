/*
 * Turns outside sales into tickets by two routes. Ticket.Importation takes a ticket sent by
 * central: under Semaphore it skips tags already imported, resolves the store, opens the sale day,
 * attaches a card from the client keys, adds lines and payments, checks the balance, saves inside
 * a transaction and queues the cancellation and modification links to the replicator.
 * WebConnectVenteUpdateable.CreateMetierDebit does the same for a web request, first checking
 * till, cashier, store, client and payment codes. WebConnectVenteId finds an earlier ticket for
 * returns, and DetVte builds a line's label from the settings' TTypeAffichageVte.
 */
using ralrifen_GestionStock;
using ralrifen_Systeme;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TemplateObjet;

namespace evroBex
{
	public partial class MetierDebit : CMetier
	{
		public partial class Ticket
		{
			[Description("Détails de ventes")]
			public List<Detail> Details = new List<Detail>();

			[Description("Détails de réglement")]
			public List<Reglement> Reglements = new List<Reglement>();

			[Description("liste des clés exterieurs du client de la vente")]
			public List<string> Cles = new List<string>();

			/// <summary>
			/// This field is static, so every import shares it. It maps code_magasin to no_magasin,
			/// and only stores that were found are cached, so an unknown code is queried again each
			/// time.
			/// </summary>
			static Dictionary<int, long> _DicMagasin = new Dictionary<int, long>();

			static string EchapperSQL(string valeur)
			{
				// Doubles single quotes for use inside a quoted SQL literal; null stays null.
				return valeur == null ? null : valeur.Replace("'", "''");
			}
		
			public static void Importation(ContexteMetier ContexteMetier, MetaCentral.MetaComportement MetaComportement, Ticket Ticket)
			{
				try
				{
					// Taken before any work and released in finally, so every return and throw
					// below gives it back.
					Semaphore.Wait();

					// A ticket whose tagmeta already exists was imported before, so the method
					// returns without changing anything.
					if (ContexteMetier.SQLReader("SELECT no_ligvte FROM ligvte WHERE tagmeta = '" + EchapperSQL(Ticket.TagMeta) + "'") != null)
						return;

					if (!Ticket.DateValeur.HasValue)
						throw new ArgumentNullException("Date de vente null");
					if (!Ticket.CodeMagasin.HasValue)
						throw new ArgumentNullException("Code magasin null");
					if (!Ticket.Caisse.HasValue)
						throw new ArgumentNullException("Code caisse null");

					long? noMagasin = null;

					if (_DicMagasin.ContainsKey(Ticket.CodeMagasin.Value))
						noMagasin = _DicMagasin[Ticket.CodeMagasin.Value];
					else
					{
						noMagasin = (long?)ContexteMetier.SQLReader("SELECT no_magasin FROM magasin WHERE code_magasin = " + Ticket.CodeMagasin.Value);

						if (noMagasin.HasValue)
							_DicMagasin.Add(Ticket.CodeMagasin.Value, noMagasin.Value);
					}
					
					// A store missing from both the cache and the table stops the import.
					if (!noMagasin.HasValue)
						throw new ArgumentNullException("Magasin non trouvé");
					
					// Creates or opens the sale day for this date, store and till, and saves it
					// before the debit is built on it.
					MetierJourneeVente MetierJourneeVente = MetierJourneeVente.AutoCreateVente(ContexteMetier, Ticket.DateValeur.Value, noMagasin.Value, (short)Ticket.Caisse.Value, true, true);
					MetierJourneeVente.Sauvegarde(ContexteMetier);

					// NoCaisse.Value throws when central sent no value; the outer catch logs that
					// and rethrows it.
					MetierDebit MetierDebit = MetierJourneeVente.CreateDebit(ContexteMetier, MetaComportement.NoCaisse.Value);

					MetierDebit.SetLigVteTagMeta(Ticket.TagMeta);

					if (Ticket.Heure != null)
						MetierDebit.Heure = Ticket.Heure.Value;

					if (Ticket.Cles.Count > 0)
					{
						// Finds the cards of members whose cached key, under this prefix, is one
						// of the ticket's keys; the first number returned is used.
						List<long> noCarte = ContexteMetier.SqlQueryListInt64("SELECT distinct no_carte FROM (SELECT ca.no_carte, ca.t_lastmodif FROM cachemembre as cm LEFT JOIN carte as ca USING(no_membre) WHERE prefix = '" + EchapperSQL(MetaComportement.PrefixClient) + "' and cle IN(" + StringSQL.GenerationINCote(Ticket.Cles) + ") ORDER BY ca.t_lastmodif) as f");

						if (noCarte.Count > 0)
							MetierDebit.AddCarte(ContexteMetier, noCarte[0]);
						else if (Ticket.Client != null && MetaComportement.GestionClient)
						{
							// When no card matches and client handling is on, the client is
							// imported first and the same query is run again.
							torbeZo.MetierClient.Client.Importation(ContexteMetier, MetaComportement, Ticket.Client);

							noCarte = ContexteMetier.SqlQueryListInt64("SELECT distinct no_carte FROM (SELECT ca.no_carte, ca.t_lastmodif FROM cachemembre as cm LEFT JOIN carte as ca USING(no_membre) WHERE prefix = '" + EchapperSQL(MetaComportement.PrefixClient) + "' and cle IN(" + StringSQL.GenerationINCote(Ticket.Cles) + ") ORDER BY ca.t_lastmodif) as f");

							// When the keys still match nothing, or there is no client to import,
							// a warning is logged and the ticket goes on without a card.
							if (noCarte.Count > 0)
								MetierDebit.AddCarte(ContexteMetier, noCarte[0]);
							else
								ContexteMetier.Logs.Warning("Erreur de carte : " + StringSQL.GenerationINCote(Ticket.Cles));
						}
						else
							ContexteMetier.Logs.Warning("Erreur de carte : " + StringSQL.GenerationINCote(Ticket.Cles));
					}


					foreach (Detail ligne in Ticket.Details)
					{
						// A given barcode is replaced by the matching article code of type 1, or
						// by null when none matches, and null sends the line down the
						// classification path.
						if (MetaCentral.TagExiste(ligne.CodeBarre))
							ligne.CodeBarre = (string)ContexteMetier.SQLReader("SELECT code FROM code WHERE code = '" + EchapperSQL(ligne.CodeBarre) + "' and type = 1"); //type = 1 article

						DetVte DetVte = null;

						// Qte.Value throws for a line sent without a quantity, in either branch.
						if (MetaCentral.TagExiste(ligne.CodeBarre))
							DetVte = MetierDebit.AddDetail(ContexteMetier, ligne.CodeBarre, QueVeuxTu.TAction.Vente, ligne.Qte.Value);
						else
						{
							long? noClassification = null;
							if( MetaCentral.TagExiste(ligne.Classification) )
								noClassification = (long?) ContexteMetier.SQLReader("SELECT no_classification FROM classification WHERE t_coderef = '" + EchapperSQL(ligne.Classification) + "'");

							// An unknown or missing classification falls back to the default one
							// central sends, which may itself be null.
							if (noClassification == null)
								noClassification = MetaComportement.NoClassification;

							DetVte = MetierDebit.AddDetail(ContexteMetier, noClassification, ligne.Qte.Value, null);
						}

						// PVT and Taxe, when sent, are written over the line after AddDetail.
						if (ligne.PVT != null)
							DetVte.PVT = ligne.PVT.Value;

						if (ligne.Taxe != null)
							DetVte.Taxe1 = ligne.Taxe.Value;
					}

					foreach (Reglement ligne in Ticket.Reglements)
					{
						string typeReg = null;

						if (MetaCentral.TagExiste(ligne.Type))
							typeReg = (string)ContexteMetier.SQLReader("SELECT type_reg FROM reglement WHERE type_reg = '" + EchapperSQL(ligne.Type) + "'");

						// Payment types that are unknown, missing or blank become "rg".
						if (typeReg == null || typeReg == "")
							typeReg = "rg";

						ModReg ModReg = MetierDebit.AddModReg(typeReg, ligne.Rg);

						// The amount is written again after AddModReg only when it was sent.
						if (ligne.Rg.HasValue)
							ModReg.Rg = ligne.Rg.Value;
					}
					
					List<int> code;
					// CheckData reports its findings as codes; only a first code of 2 stops the
					// import below, as an unbalanced ticket.
					MetierDebit.CheckData(ContexteMetier, out code);



					// The save and the replicator instructions run inside one transaction, so an
					// unbalanced ticket or any failure rolls both back.
					ContexteMetier.Transaction();

					try
					{
						if (code.Count > 0 && code[0] == 2)
						{
							// Logs the ticket's details and leaves without saving.
							ContexteMetier.Logs.Warning("Erreur de débit déséquilibre : \n" + MetierDebit.InfoVente());
							ContexteMetier.RollBack();
							return;
						}

						MetierDebit.Sauvegarde(ContexteMetier);
						
						Instructions ls = new Instructions();

						// A cancelled ticket gets its own annulation flag set through the
						// replicator, keyed by its magic number.
						if ( Ticket.Annulation )						
							ls.Add(new InsUpdateMagic("ligvte", new Field("annulation", true), MetierDebit.GetPrincipalMagicField("no_ligvte")));

						if (Ticket.TagMetaLienAnnulation != null)
						{
							// The ticket this one cancels is found by its tag. If it is found,
							// this ticket points to it and it is flagged as cancelled too; if not,
							// the link is dropped without a warning.
							long? noLigvteAnnule = (long?)ContexteMetier.SQLReader("SELECT no_ligvte FROM ligvte WHERE tagmeta = '" + EchapperSQL(Ticket.TagMetaLienAnnulation) + "'");

							if (noLigvteAnnule.HasValue)
							{
								ls.Add(new InsUpdateMagic("ligvte", new Field("no_ligvteann", noLigvteAnnule.Value), MetierDebit.GetPrincipalMagicField("no_ligvte")));
								ls.Add(new InsUpdateMagic("ligvte", new Field("annulation", true), noLigvteAnnule.Value));
							}
						}

						if (Ticket.TagMetaLienModification != null)
						{
							// The modified ticket is linked the same way, but it is not flagged.
							long? noLigvteModif = (long?)ContexteMetier.SQLReader("SELECT no_ligvte FROM ligvte WHERE tagmeta = '" + EchapperSQL(Ticket.TagMetaLienModification) + "'");
							if (noLigvteModif.HasValue)
								ls.Add(new InsUpdateMagic("ligvte", new Field("no_ligvtemodif", noLigvteModif.Value), MetierDebit.GetPrincipalMagicField("no_ligvte")));
						}
						
						// The instructions go to the replicator with high priority, as a REMONTEE
						// job for the store, before the commit.
						if (ls.Count > 0)
							ContexteMetier.SendToReplicateur(ls, Constantes.RepPriorities.HIGH, Constantes.JobTypes.REMONTEE, noMagasin.Value.ToString());

						ContexteMetier.Commit();
					}
					catch (CancelException)
					{
						// A CancelException ends the import quietly after the rollback, with
						// nothing logged.
						ContexteMetier.RollBack();
						return;
					}
					catch
					{
						ContexteMetier.RollBack();

						throw;
					}
				}
				catch (Exception ex)
				{
					// Every other failure, including the validation throws above, is logged once
					// here and rethrown to the caller.
					ContexteMetier.Logs.Error(ex);
					throw ex;
				}
				finally
				{
					Semaphore.Release();
				}
			}

			/// <summary>
			/// One sold line, identified by a barcode or else by a classification code, with its
			/// quantity and an optional total price and tax.
			/// </summary>
			[Description("Détail de vente")]
			public class Detail
			{
				[Description("Gencod de la vente")]
				public string CodeBarre;

				[Description("Code de classification")]
				public string Classification;

				[Description("Quantités vendues")]
				public int? Qte;

				[Description("Prix de ventes totales")]
				public decimal? PVT;

				[Description("Taxe sur le produit")]
				public decimal? Taxe;
			}

			/// <summary>
			/// One payment line, of which Importation reads Type and Rg.
			/// </summary>
			[Description("Réglement")]
			public class Reglement
			{
				[Description("Code barre du bon")]
				public string CodeBarre;

				[Description("Code de réglement")]
				public string Type;

				[Description("Montant réglée")]
				public decimal? Rg;

				[Description("Montant réglée en devise")]
				public decimal? RgDevise;
			
				[Description("Date de rémise en banque demandé par le client")]
				public DateTime? DateValeur;

				[Description("Nom de la devise")]
				public string Devise;
			}
		}

		/// <summary>
		/// One web sale line. MontantTTC is the amount after discount and RemiseTTC is the
		/// discount, so the unit price entered is their sum divided by Qte: 90 and 10 over a
		/// quantity of 2 give 50.
		/// </summary>
		public class WebConnectDetailVente
		{
			[Description("Dans le cas d'un retour, une des données permettant d'identifier ce dernier, et quantité ci-dessous négative")]
			public WebConnectVenteId RetourDe;

			[Description("Code barres de l'article, peut être un EAN fournisseur")]
			public string SKU;

			/// <summary>
			/// Defaults to 1; CreateMetierDebit skips a line whose quantity is 0.
			/// </summary>
			[Description("Quantité")]
			public int Qte = 1;

			[Description("Montant total TTC, remises inclues")]
			public decimal MontantTTC;

			[Description("Montant total TTC des remises accordées")]
			public decimal RemiseTTC;

			[Description("Type de remise (solde, promo, caisse, ...)")]
			public StatutVte TypeRemise;

			/// <summary>
			/// Given as a percentage, so 20 becomes a Taxe1 factor of 1.20.
			/// </summary>
			[Description("Taux de TVA appliqué ou vide pour TVA automatique")]
			public decimal? TauxTVA;
		}

		/// <summary>
		/// CreateMetierDebit checks Code against the refused codes and against the known payment
		/// codes.
		/// </summary>
		[WebServiceCore.RestApi.RestApiDocAttribute("", Readme = "WebConnect.Reglements")]
		public class WebConnectReglement
		{
			[WebServiceCore.RestApi.RestApiDocAttribute("Mode de règlement (CC : carte bancaire)")]
			public string Code;

			[Description("Montant du mode de règlement")]
			public decimal Montant;

			[Description("En cas de transaction de carte bleue, identifiant de la transaction (optionnel)")]
			public string TransactionId;
		}

		[Description("Identifiant d'une vente")]
		public class WebConnectVenteId
		{
			[Description("Numéro unique du ticket créée")]
			public long? NoTicket;

			[Description("Code unique du ticket créée (Numéro ticket formaté)")]
			public string CodeTicket;

			[Description("Référence extérieure de la vente. Cette référence doit-être unique.")]
			public string RefExt;

			/// <summary>
			/// Tries only the first identifier that is set, in the order NoTicket, CodeTicket,
			/// RefExt. If that one finds nothing, the others are not tried and null is returned.
			/// </summary>
			public MetierDebit GetMetierDebit(ContexteMetier ctx, string prefixKey)
			{
				if (this.NoTicket != null)
				{
					var md = MetierDebit.LoadLigVte(ctx, NoTicket.Value);
					// IsCreation being true means no ticket was loaded under that key.
					if (!md.IsCreation())
						return md;
				}
				else if (this.CodeTicket != null && this.CodeTicket != "")
				{
					// The code is turned back into its key with PCodeRevert, so it must have the
					// "sequence-node" form.
					var md = MetierDebit.LoadLigVte(ctx, ProcedureFormatage.PCodeRevert(CodeTicket));
					if (!md.IsCreation())
						return md;
				}
				else if (this.RefExt != null && this.RefExt != "")
				{
					// RefExt is looked up under the caller's prefix, as "prefix-RefExt", and the
					// first tagged ticket wins.
					foreach (var md in MetierDebit.LoadTag(ctx, prefixKey + "-" + this.RefExt))
						return md;
				}
				return null;
			}

			public override string ToString()
			{
				// Lists the identifiers that are set, separated by commas, for use in error
				// messages.
				var s = new List<string>();
				if (this.NoTicket != null)
					s.Add(this.NoTicket.ToString());
				if (this.CodeTicket != null && this.CodeTicket != "")
					s.Add(this.CodeTicket);
				if (this.RefExt != null && this.RefExt != "")
					s.Add(this.RefExt);
				return string.Join(", ", s);
			}
		}

		[Description("Vente")]
		public class WebConnectVenteUpdateable
		{
			[Description("Référence extérieure de la vente. Cette référence doit-être unique.")]
			public string RefExt;

			[Description("Client lié à la vente, si existant")]
			public torbeZo.MetierClient.WebConnectClientMinimal Client;

			[Description("Magasin dans lequel enregitrer la vente")]
			public int? CodeMagasin;

			[Description("Code de la caisse, si connu")]
			public int? CodeCaisse;

			[Description("Code caissier, si connu")]
			public int? CodeCaissier;

			[Description("Si une carte de fidélité a été utilisée, code de la carte.\r\nLaissez vide pour utiliser la carte par défaut du client quand il en a une.")]
			public string CodeCarteFidelite;

			[Description("Date de la vente")]
			public DateTime? DateVente;

			[Description("Notes rapides sur la vente (50 caractères maximum)")]
			public string Memo;

			[Description("Détails de la vente")]
			public List<WebConnectDetailVente> Details = new List<WebConnectDetailVente>();

			[Description("Liste des codes des bons à utiliser pour le règlement")]
			public List<string> UtiliserBons = new List<string>();

			[Description("Détails du règlement de la vente")]
			public List<WebConnectReglement> Reglements = new List<WebConnectReglement>();

			/// <summary>
			/// Request-level checks throw LException before the sale day is opened. Line, voucher
			/// and payment checks throw later, by which time the client may already have been
			/// created or updated.
			/// </summary>
			public MetierDebit CreateMetierDebit(ContexteMetier ctx
					, bool canCreateClient, bool canModifyClient
					, string prefixKey, int codeCaisse, int codeVendeur, long noMagasin, List<long> noMagasinOk = null)
			{
				// A ticket already tagged prefix-RefExt is returned unchanged, so resending the
				// same request does not create a second ticket.
				if (RefExt != null && RefExt.Trim() != "")
					foreach (var existant in MetierDebit.LoadTag(ctx, prefixKey + "-" + RefExt))
						return existant;

				if (Details == null || Details.Count == 0)
					throw new LoadResources.LException("Aucun détail n'a été spécifié");
				// Vouchers alone are enough as payment; it throws only when both lists are empty.
				if (UtiliserBons == null || UtiliserBons.Count == 0)
					if (Reglements == null || Reglements.Count == 0)
						throw new LoadResources.LException("Aucun paiement n'a été spécifié");

				if (CodeCaisse == null)
					CodeCaisse = codeCaisse;
				// Once defaulted, the till code must lie between 0 and 99.
				if (CodeCaisse < 0 || CodeCaisse > 99)
					throw new LoadResources.LException("{0} n'est pas un code caisse autorisé (0 -> 99)", CodeCaisse);

				if (CodeCaissier == null)
					CodeCaissier = codeVendeur;
				// Only non-quarantined cashiers count, and 0 is read as not found.
				var noVendeur = ctx.SqlQueryScalar<long>("SELECT no_vendeur FROM vendeur WHERE code_vendeur = " + CodeCaissier + " AND quarantaine = 0");
				if (noVendeur == 0)
					throw new LoadResources.LException("Vendeur code {0} non trouvé", CodeCaissier);

				if (CodeMagasin != null)
				{
					// A store code replaces the noMagasin argument and, when an allowed list is
					// given, must be in that list.
					noMagasin = ctx.SqlQueryScalar<long>("SELECT no_magasin FROM magasin WHERE code_magasin = " + CodeMagasin + " AND quarantaine = 0");
					if (noMagasin == 0)
						throw new LoadResources.LException("Le magasin code {0} est introuvable !", CodeMagasin);

					if (noMagasinOk != null && !noMagasinOk.Contains(noMagasin))
						throw new LoadResources.LException("Magasin non autorisé !");
				}

				string cfid = null;

				if (Client != null)
				{
					torbeZo.MetierClient client = null;
					if (!Client.IsEmpty())
					{
						// A known member is loaded, and updated only if allowed. An unknown member
						// is an error when Client.No was given; otherwise it is created only if
						// allowed.
						var noMembre = Client.GetNoMembre(ctx, prefixKey);
						if (noMembre != null)
						{
							client = torbeZo.MetierClient.LoadFromClient(ctx, noMembre.Value);
							if (client.IsCreation())
								throw new LoadResources.LException("Client {0} non trouvé", Client);
							if (canModifyClient)
								Client.UpdateMetierClient(ctx, client, prefixKey, noMagasin);
						}
						else
						{
							if (Client.No != null)
								throw new LoadResources.LException("Client {0} non trouvé", Client);
							if (canCreateClient)
							{
								client = torbeZo.MetierClient.CreateClient(ctx);
								Client.UpdateMetierClient(ctx, client, prefixKey, noMagasin);
							}
						}
					}
	
					if (client != null)
					{
						// cfid ends up as the last code of the client's last card, or null when
						// the client has no cards.
						foreach (var cc in torbeZo.MetierCarteClient.LoadFromCarteClient(ctx, null, client.GetMembreNoMembre(), null))
						{
							foreach (var cd in cc.GetCodes())
								cfid = cd.Code;
						}
						// A blank card code falls back to that client's code.
						if ((CodeCarteFidelite == null || CodeCarteFidelite.Trim() == ""))
							CodeCarteFidelite = cfid;
					}
				}

				if (DateVente == null)
					DateVente = DateTime.Now;
				var vente = evroBex.MetierJourneeVente.AutoCreateVente(ctx, DateVente.Value, noMagasin, (short)CodeCaisse.Value, true, true);
				// Only a newly made sale day is saved here.
				if (vente.IsCreation())
					vente.Sauvegarde(ctx);
				var md = vente.CreateDebit(ctx, noVendeur, false);				
				// The requested card is tried first, then the client's card; without a card code,
				// no card is attached.
				if ( CodeCarteFidelite != null)
					if (md.AddCarte(ctx, null, null, null, cfid: CodeCarteFidelite) == null)
						md.AddCarte(ctx, null, null, null, cfid: cfid);
				if (RefExt != null && RefExt.Trim() != "")
					md.SetLigVteTag(prefixKey + "-" + RefExt);
				if (Memo != null && Memo.Trim() != "")
					md.SetLigVteLibelle(Memo);

				foreach (var a in Details)
				{
					// Skipping zero quantities also keeps the unit price below from dividing by
					// zero.
					if (a.Qte == 0)
						continue;
					DetVte dv = null;
					if (a.RetourDe != null)
					{
						var mdRetour = a.RetourDe.GetMetierDebit(ctx, prefixKey);
						if (mdRetour == null)
							throw new LoadResources.LException("Ticket {0} introuvable", a.RetourDe);
						// A return line is built from the SKU's line in the original ticket. Its
						// quantity, which the field's description says is negative, and its unit
						// price are then set.
						dv = md.AddRetourLien(ctx, mdRetour, a.SKU);
						if (dv == null)
							throw new LoadResources.LException("Article {0} introuvable dans le ticket d'origine pour le retour", a.SKU);
						dv.QT_Vte = a.Qte;
						dv.PVUSaisie = (a.MontantTTC + a.RemiseTTC) / a.Qte;
					}
					else
						dv = md.AddDetail(ctx, a.SKU, QueVeuxTu.TAction.Vente, a.Qte, (a.MontantTTC + a.RemiseTTC) / a.Qte);
					// A discount type other than normal replaces the line status.
					if (a.TypeRemise != StatutVte.NORMALE)
						dv.Statut = a.TypeRemise;
					// The total is set last, exactly as given.
					dv.PVT = a.MontantTTC;
					if (a.TauxTVA != null)
						dv.Taxe1 = 1 + (a.TauxTVA.Value / 100.0M);
				}

				if (UtiliserBons != null)
				{
					foreach (var a in UtiliserBons)
					{
						// Each voucher must be addable; a missing or already used voucher stops
						// the request.
						if (md.AddBonModReg(ctx, a) == null)
							throw new LoadResources.LException("Impossible d'ajouter le bon {0} : inexistant ou déjà utilisé", a);
					}
				}

				if (Reglements != null)
					foreach (var a in Reglements)
					{
						var la = a.Code?.ToLower();
						// These codes are refused, whatever their letter case.
						if (la == "rf" || la == "ru" || la == "epa" || la == "era")
							throw new LoadResources.LException("Code de règlement {0} non autorisé !", a.Code.ToUpper());
						var modReg = md.AddModReg(a.Code, a.Montant);
						// AddModReg returns null for a code it does not know.
						if (modReg == null)
							throw new LoadResources.LException("Code de règlement {0} inconnu", a.Code?.ToUpper());
						if (a.TransactionId != null && a.TransactionId.Trim() != "")
							modReg.TransacId = a.TransactionId;
					}

				// The debit is saved once, after every line and payment has been added.
				md.Sauvegarde(ctx);

				return md;
			}
		}

		/// <summary>
		/// Adds the numbers of the created ticket to the request fields.
		/// </summary>
		[Description("Vente")]
		public class WebConnectVente : WebConnectVenteUpdateable
		{
			[Description("Numéro unique du ticket créée")]
			public long NoTicket;

			[Description("Code unique du ticket créée (Numéro ticket formaté)")]
			public string CodeTicket;

			[Description("Code du ticket de vente créé")]
			public string CodeDebit;
		}


		


		public partial class DetVte : MetierData
		{
			/// <summary>
			/// The ticket line's row, through which every property reads its columns and linked
			/// tables.
			/// </summary>
			internal readonly TClassTable _DetVte;
			/// <summary>
			/// The owning debit, whose settings choose the label parts.
			/// </summary>
			internal readonly MetierDebit _MetierDebit;

			public int CodeTva { get { return (int)_DetVte["code_tva"]; } }
			public int CodeLigne { get { return (int)_DetVte["code_ligne"]; } }

			/// <summary>
			/// Null when the line has no row.
			/// </summary>
			public RepGestionBase.Replication.MagicNumber MagicDetVte { get { return _DetVte == null ? null : _DetVte.MagicNumber; } }

			public string Code
			{
				get
				{
					// A line without a code reads as "".
					if (_DetVte["code"] != null)
						return (string)_DetVte["code"];
					return "";
				}
			}

			public string FormatDescriptif()
			{
				// Returns the stored product label rather than one built from the settings.
				return (string)_DetVte.GetTable("libelleproduit")["libelle"];
			}

			public string FormatDescriptifAfficheur()
			{
				// Gives the same label as _FormatDescriptif, without the leading bracketed code.
				return _FormatDescriptif(false);
			}

			/// <summary>
			/// Builds the label of a coded line from its article data, or the label of an uncoded
			/// line from its sub-family.
			/// </summary>
			internal string _FormatDescriptif(bool Type = true)
			{
				if (_DetVte["code"] != null)
				{
					TClassTable critmod = _DetVte.GetTable("critmod");
					// IsPrimaryKey being false means the code has no article, and that case ends
					// at the "Article inexistant" text below.
					if (critmod.IsPrimaryKey)
					{
						TClassTable modele = critmod.GetTable("modele");

						var items = new List<string>();

						if (Type)
							items.Add($"[{ FormatString.FormatageCodeBarre((string)_DetVte["code"]) }]");

						// This layout applies only when the setting is LIB_MODE_LIB1_CAP_LIB2
						// alone. Combined with other bits, the setting goes to the flag checks,
						// where this bit adds nothing.
						if (_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte == TTypeAffichageVte.LIB_MODE_LIB1_CAP_LIB2)
						{
							// Adds the brand, first category, model and level-2 labels in that
							// order; empty ones are dropped when joined.
							items.Add(FormatString.Style(LibMarque));
							items.Add(FormatString.Style(Categorie1));
							items.Add(FormatString.Style((string)modele["libelle"]));

							TClassTable niveau2 = critmod.GetTable("niveau2");

							items.Add(FormatString.SansChaineVide(FormatString.Style(FormatString.Style((string)niveau2["libelle"]))));

							return FormatString.SansChaineVide(items);
						}

						// Each set bit adds its part in this fixed order: reference, model, brand,
						// category, levels 1 to 4, level 2, article, size. With REFMODELE and
						// LIBTAILLE, code "ab1", reference "x12" and size "m" give "[AB1] X12
						// (M)".
						if ((_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & TTypeAffichageVte.REFMODELE) != 0)
							items.Add(((string)modele["code_modele"]).ToUpper());

						if ((_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & TTypeAffichageVte.LIBMODELE) != 0)
							items.Add(FormatString.Style((string)modele["libelle"]));

						if ((_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & TTypeAffichageVte.LIBMARQUE) != 0)
							items.Add(FormatString.Style(LibMarque));

						if ((_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & TTypeAffichageVte.LIBCATEGORIE1) != 0)
							items.Add(FormatString.Style(Categorie1));

						if ((_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & TTypeAffichageVte.LIBNIVEAUX) != 0)
						{
							TClassTable nv1 = critmod.GetTable("niveau1");
							TClassTable nv2 = critmod.GetTable("niveau2");
							TClassTable nv3 = critmod.GetTable("niveau3");
							TClassTable nv4 = critmod.GetTable("niveau4");
							// The four level labels become one part, with empty ones dropped.
							items.Add(FormatString.SansChaineVide(
									FormatString.Style((string)nv1["libelle"]),
									FormatString.Style((string)nv2["libelle"]),
									FormatString.Style((string)nv3["libelle"]),
									FormatString.Style((string)nv4["libelle"])));
						}

						if ((_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & TTypeAffichageVte.LIB_NIV_2) != 0)
						{
							TClassTable nv2 = critmod.GetTable("niveau2");

							items.Add(FormatString.SansChaineVide(FormatString.Style((string)nv2["libelle"])));
						}

						if ((_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & TTypeAffichageVte.LIB_ARTICLE) != 0)
						{
							items.Add(FormatString.Style((string)critmod["libelle"]));
						}

						if ((_MetierDebit._ParamsValues.LocalComportement.OptionVente.TypeAffichageVte & TTypeAffichageVte.LIBTAILLE) != 0)
						{
							TClassTable tail = _DetVte.GetTable("article").GetTable("libtaille");
							// The size comes from the line's article and is upper-cased inside
							// parentheses.
							items.Add($"({((string)tail["libelle"]).ToUpper()})");
						}

						return FormatString.SansChaineVide(items);
					}
					return LoadResources.LoadPack.StringFormat("[{0}] Article inexistant", FormatString.FormatageCodeBarre((string)_DetVte["code"]));
				}
				{
					// A line with no code is a sub-family sale and is labelled "[code_rfs] Label".
					TClassTable rfs = _DetVte.GetTable("vterfs");
					return ProcedureFormatage.PSousFamille(_MetierDebit._ParamsValues, null, (string)rfs["code_rfs"], (string)rfs["libelle"]);
				}
			}

			public bool IsCodeInexistant()
			{
				// True only for a coded line whose article is missing, which is the same case that
				// gets the "Article inexistant" label.
				if (_DetVte["code"] != null)
				{
					TClassTable critmod = _DetVte.GetTable("critmod");
					if (!critmod.IsPrimaryKey)
						return true;
				}
				return false;
			}
		}
	}
}
