/*
 * Checks two ways sales enter from outside: ticket import through MetierDebit.Ticket.Importation
 * with a central behaviour, and web sales through WebConnectVenteUpdateable.CreateMetierDebit,
 * along with lookups of stored sales. The fixture uses store code 11 and one member who holds card
 * CF-1 and two cache keys, K1 under prefix CENTRAL and CLI-1 under WEB, so both channels can find
 * that member by key. Assertions query the tables directly with SQL counts and sums after each
 * import. Duplicate submissions must not create a second sale, and rejected input must leave no
 * sale behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using evroBex;
using LoadResources;
using RepGestionBase;
using ralrifen_Systeme;
using Xunit;

namespace Tests
{
    public class ImportTests
    {
        /// <summary>
        /// Store code 11 must equal the CodeMagasin set on every ticket below.
        /// </summary>
        private readonly Donnees _D = new Donnees(11);
        private readonly ContexteReplicateur _Ctx;
        private readonly MetaCentral.MetaComportement _Central;
        private readonly long _Membre;

        public ImportTests()
        {
            _Ctx = _D.Db.Contexte();
            // PrefixClient must match the prefix of the cachemembre rows so that ticket keys such
            // as K1 resolve to the member.
            _Central = new MetaCentral.MetaComportement { NoCaisse = _D.Vendeur, PrefixClient = "CENTRAL", NoClassification = _D.SousFamille };
            _Membre = _D.Db.Ins("membre", new { nom = "Durand" });
            // The member's card: any sale resolved to this member is linked to CF-1.
            _D.Db.Ins("carte", new { code = "CF-1", no_membre = _Membre, points = 10 });
            _D.Db.Ins("cachemembre", new { no_membre = _Membre, prefix = "CENTRAL", cle = "K1" });
            _D.Db.Ins("cachemembre", new { no_membre = _Membre, prefix = "WEB", cle = "CLI-1" });
        }

        /// <summary>
        /// Every ticket totals 60, with barcode 222 for 50 and a sub-family line for 10; especes
        /// sets the cash payment, so any value other than 60 makes the ticket unbalanced.
        /// </summary>
        private MetierDebit.Ticket Ticket(string tag, decimal especes, params string[] cles)
        {
            var ticket = new MetierDebit.Ticket { TagMeta = tag, DateValeur = DateTime.Today, CodeMagasin = 11, Caisse = 2, Heure = DateTime.Today.AddHours(10) };
            ticket.Cles.AddRange(cles);
            ticket.Details.Add(new MetierDebit.Ticket.Detail { CodeBarre = "222", Qte = 2, PVT = 50m });
            ticket.Details.Add(new MetierDebit.Ticket.Detail { Classification = "RFS1", Qte = 1, PVT = 10m });
            ticket.Reglements.Add(new MetierDebit.Ticket.Reglement { Type = "esp", Rg = especes });
            return ticket;
        }

        /// <summary>
        /// Runs a scalar count query; the cast expects a bigint result.
        /// </summary>
        private long Compte(string sql, params object[] values)
        {
            return (long)_D.Db.Sql(sql, values);
        }

        [Fact]
        public void ImportationAvecCarte()
        {
            // The same tag T-1 is imported twice: the checks below expect one sale, one set of two
            // lines and 60 in total, so the tag keeps a repeated import from adding a sale.
            MetierDebit.Ticket.Importation(_Ctx, _Central, Ticket("T-1", 60m, "K1"));
            MetierDebit.Ticket.Importation(_Ctx, _Central, Ticket("T-1", 60m, "K1"));

            // Key K1 resolves through the CENTRAL cache key to the member, so the sale gets a
            // card.
            Assert.Equal(1, Compte("SELECT count(*) FROM ligvte WHERE tagmeta = 'T-1' AND no_carte IS NOT NULL"));
            Assert.Equal(60m, (decimal)_D.Db.Sql("SELECT sum(pvtttc) FROM detvte"));
            Assert.Equal(2, Compte("SELECT count(*) FROM detvte"));
            // The ticket's own time is stored, not the time of the import.
            Assert.Equal(DateTime.Today.AddHours(10), (DateTime)_D.Db.Sql("SELECT heure FROM ligvte"));
        }

        [Fact]
        public void ClientImporteEtTicketDesequilibre()
        {
            // With GestionClient on, the unknown key NEW1 plus the client data creates a member
            // and a card, both linked to the sale.
            _Central.GestionClient = true;
            var ticket = Ticket("T-2", 60m, "NEW1");
            ticket.Client = new torbeZo.MetierClient.Client { Nom = "Martin", Cles = new List<string> { "NEW1" } };
            MetierDebit.Ticket.Importation(_Ctx, _Central, ticket);
            Assert.Equal("Martin", _D.Db.Sql("SELECT m.nom FROM ligvte JOIN carte USING(no_carte) JOIN membre m USING(no_membre) WHERE tagmeta = 'T-2'"));

            // T-3 pays 5 against 60 and is skipped without an exception, while T-4 balances; only
            // T-2 and T-4 end up stored, in that order.
            MetierDebit.Ticket.Importation(_Ctx, _Central, Ticket("T-3", 5m));
            MetierDebit.Ticket.Importation(_Ctx, _Central, Ticket("T-4", 60m));
            Assert.Equal(new[] { "T-2", "T-4" }, _Ctx.SqlQueryListInt64("SELECT no_ligvte FROM ligvte ORDER BY no_ligvte").Select(no => (string)_D.Db.Sql("SELECT tagmeta FROM ligvte WHERE no_ligvte = @p0", no)));
        }

        [Fact]
        public void LiensAnnulationEtModification()
        {
            MetierDebit.Ticket.Importation(_Ctx, _Central, Ticket("T-1", 60m));
            // T-5 both cancels and modifies T-1, and its unknown payment type is expected to fall
            // back to the rg payment kind.
            var annule = Ticket("T-5", 60m);
            annule.TagMetaLienAnnulation = "T-1";
            annule.TagMetaLienModification = "T-1";
            annule.Reglements[0].Type = "inconnu";
            MetierDebit.Ticket.Importation(_Ctx, _Central, annule);
            var t1 = (long)_D.Db.Sql("SELECT no_ligvte FROM ligvte WHERE tagmeta = 'T-1'");
            Assert.True((bool)_D.Db.Sql("SELECT annulation FROM ligvte WHERE tagmeta = 'T-1'"));
            // Both link columns on T-5 hold T-1's number, and T-1 itself is flagged as cancelled.
            Assert.Equal(1, Compte("SELECT count(*) FROM ligvte WHERE tagmeta = 'T-5' AND no_ligvteann = @p0 AND no_ligvtemodif = @p0", t1));
            Assert.Equal("rg", _D.Db.Sql("SELECT r.type_reg FROM payments p JOIN reglement r USING(no_reglement) JOIN ligvte l USING(no_ligvte) WHERE l.tagmeta = 'T-5'"));
        }

        private MetierDebit Web(MetierDebit.WebConnectVenteUpdateable vente)
        {
            // WEB is the prefix under which CLI-1 and new web clients are cached.
            return vente.CreateMetierDebit(_Ctx, true, true, "WEB", 5, 7, _D.Magasin);
        }

        /// <summary>
        /// One line and one payment of the same amount, so the sale balances; the payment code is
        /// passed through as given.
        /// </summary>
        private static MetierDebit.WebConnectVenteUpdateable Vente(string refExt, string sku, int qte, decimal montant, string code = "esp")
        {
            var vente = new MetierDebit.WebConnectVenteUpdateable { RefExt = refExt };
            vente.Details.Add(new MetierDebit.WebConnectDetailVente { SKU = sku, Qte = qte, MontantTTC = montant });
            vente.Reglements.Add(new MetierDebit.WebConnectReglement { Code = code, Montant = montant });
            return vente;
        }

        [Fact]
        public void VenteWebConnectRetrouvee()
        {
            var vente = Vente("CMD-1", "333", 1, 33m, "CC");
            vente.Client = new torbeZo.MetierClient.WebConnectClientMinimal { RefExt = "CLI-1" };
            // Inserted first: two 111s with a list total of 100, paid 90 after a 10 promotional
            // discount, so the stored line keeps PV 50 and PVT 90 with status AvecPrixPromo.
            vente.Details.Insert(0, new MetierDebit.WebConnectDetailVente { SKU = "111", Qte = 2, MontantTTC = 90m, RemiseTTC = 10m, TypeRemise = StatutVte.AvecPrixPromo });
            // 123 = 90 + 33, the whole basket.
            vente.Reglements[0].Montant = 123m;
            vente.Reglements[0].TransactionId = "TX-1";
            var md = Web(vente);

            var no = (long)md.GetPrincipalMagicField("no_ligvte").Valeur;
            var lignes = MetierDebit.LoadLigVte(_Ctx, no).GetDetVtes();
            Assert.Equal(new[] { (2, 50m, 90m, StatutVte.AvecPrixPromo), (1, 33m, 33m, StatutVte.SansPrix) }, lignes.Select(l => (l.QT_Vte, l.PV, l.PVT, l.Statut)));
            Assert.Equal("TX-1", _D.Db.Sql("SELECT transacid FROM payments"));
            // Client CLI-1 resolves through the WEB cache key to the member, and so to card CF-1.
            Assert.Equal("CF-1", _D.Db.Sql("SELECT c.code FROM ligvte JOIN carte c USING(no_carte)"));

            // The same sale is found by number, by ticket code and by external reference. The
            // ticket code is the number shifted right by 14 bits, a dash, then its low 14 bits;
            // for example, number 16390 gives 1-6.
            foreach (var id in new[] { new MetierDebit.WebConnectVenteId { NoTicket = no }, new MetierDebit.WebConnectVenteId { CodeTicket = $"{no >> 14}-{no & 16383}" }, new MetierDebit.WebConnectVenteId { RefExt = "CMD-1" } })
                Assert.Equal(no, (long)id.GetMetierDebit(_Ctx, "WEB").GetPrincipalMagicField("no_ligvte").Valeur);
            Assert.Null(new MetierDebit.WebConnectVenteId { RefExt = "AUTRE" }.GetMetierDebit(_Ctx, "WEB"));
            // Resubmitting the same RefExt returns the existing sale instead of adding one, hence
            // the count of 1.
            Assert.Equal(no, (long)Web(vente).GetPrincipalMagicField("no_ligvte").Valeur);
            Assert.Equal(1, Compte("SELECT count(*) FROM ligvte"));
        }

        [Fact]
        public void RetourEtBonWebConnect()
        {
            Web(Vente("CMD-1", "111", 2, 100m));
            // A return of one 111 for -45 that references CMD-1 is accepted and stored as -1, -45.
            var retour = Vente("RET-1", "111", -1, -45m);
            retour.Details[0].RetourDe = new MetierDebit.WebConnectVenteId { RefExt = "CMD-1" };
            var lignes = Web(retour).GetDetVtes();
            Assert.Equal(new[] { (-1, -45m) }, lignes.Select(l => (l.QT_Vte, l.PVT)));
            // The same return for article 333, which is absent from CMD-1, is refused.
            retour.RefExt = "RET-2";
            retour.Details[0].SKU = "333";
            Assert.Throws<LException>(() => Web(retour));

            _D.Db.Ins("bon", new { code = "BON-1", no_membre = _Membre, montant = 20m });
            var parBon = Vente("CMD-2", "333", 1, 13m);
            // Voucher BON-1 of 20 is expected as the first payment, ahead of the web payment of
            // 13.
            parBon.UtiliserBons.Add("BON-1");
            Assert.Equal(new[] { 20m, 13m }, Web(parBon).GetModRegs().Select(m => m.Rg));
            // A new RefExt gets past the duplicate lookup, so the second use of BON-1 reaches the
            // voucher check and fails there.
            parBon.RefExt = "CMD-3";
            Assert.Equal("Impossible d'ajouter le bon BON-1 : inexistant ou déjà utilisé", Assert.Throws<LException>(() => Web(parBon)).Message);
        }

        [Fact]
        public void VentesWebConnectRefusees()
        {
            var sansDetail = Vente("R-1", "111", 1, 50m);
            sansDetail.Details.Clear();
            Assert.Equal("Aucun détail n'a été spécifié", Assert.Throws<LException>(() => Web(sansDetail)).Message);
            // Payment codes appear upper-cased in messages, so zz is reported as ZZ; ru, the
            // discount payment kind, is refused for web sales.
            Assert.Equal("Code de règlement ZZ inconnu", Assert.Throws<LException>(() => Web(Vente("R-2", "111", 1, 50m, "zz"))).Message);
            Assert.Equal("Code de règlement RU non autorisé !", Assert.Throws<LException>(() => Web(Vente("R-3", "111", 1, 50m, "ru"))).Message);
            var client = Vente("R-4", "111", 1, 50m);
            client.Client = new torbeZo.MetierClient.WebConnectClientMinimal { No = 12345 };
            Assert.Equal("Client 12345 non trouvé", Assert.Throws<LException>(() => Web(client)).Message);
            var caisse = Vente("R-5", "111", 1, 50m);
            caisse.CodeCaisse = 100;
            Assert.Throws<LException>(() => Web(caisse));
            var vendeur = Vente("R-6", "111", 1, 50m);
            vendeur.CodeCaissier = 99;
            Assert.Equal("Vendeur code 99 non trouvé", Assert.Throws<LException>(() => Web(vendeur)).Message);
            var magasin = Vente("R-7", "111", 1, 50m);
            magasin.CodeMagasin = 42;
            Assert.Equal("Le magasin code 42 est introuvable !", Assert.Throws<LException>(() => Web(magasin)).Message);
            // None of the rejected sales left a row behind.
            Assert.Equal(0, Compte("SELECT count(*) FROM ligvte"));
        }

        [Fact]
        public void ClientWebConnectCree()
        {
            var vente = Vente("CMD-9", "333", 1, 33m);
            vente.Client = new torbeZo.MetierClient.WebConnectClientMinimal { RefExt = "CLI-NEW" };
            Web(vente);
            // An unknown client reference creates a member in the sale's store, cached under WEB,
            // but no card, so the sale has no card either.
            Assert.Equal(_D.Magasin, (long)_D.Db.Sql("SELECT m.no_magasin FROM cachemembre JOIN membre m USING(no_membre) WHERE prefix = 'WEB' AND cle = 'CLI-NEW'"));
            Assert.Equal(1, Compte("SELECT count(*) FROM ligvte WHERE no_carte IS NULL"));
        }
    }
}
