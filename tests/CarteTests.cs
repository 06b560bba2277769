/*
 * Exercises loyalty cards on a sale. Each test starts from fresh seeded data, with one open sales
 * day for store 1, register 1, and one sale (_Md) created on that day. It then attaches cards by
 * code or number and checks points, gift lines, end-of-sale vouchers and how cards are sorted.
 * Every card comes from the Carte helper, so all cards belong to the same member and carry 300
 * points. The constructor's card type offers two rewards: 50 points for an amount of 5, and 100
 * points for 10 percent. Calls on _Md follow one order: card first, then gift lines or vouchers,
 * then payment and save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using evroBex;
using RepGestionBase;
using torbeZo;
using Xunit;
using TAction = ralrifen_GestionStock.QueVeuxTu.TAction;

namespace Tests
{
    public class CarteTests
    {
        /// <summary>
        /// Fresh seeded store, vendor, taxes and articles for each test, since xUnit builds a new
        /// instance for every test method.
        /// </summary>
        private readonly Donnees _D = new Donnees();
        private readonly ContexteReplicateur _Ctx;
        private readonly MetierDebit _Md;
        /// <summary>
        /// Row ids of the permanent card type and of the member that every card is issued to.
        /// </summary>
        private readonly long _Permanente, _Membre;

        public CarteTests()
        {
            var db = _D.Db;
            _Ctx = db.Contexte();
            // A permanent card type with two rewards, which GetCadeaux is expected to list as (50,
            // 5, none) then (100, none, 10).
            _Permanente = db.Ins("typecarte", new { libelle = "fidélité", actioncarte = (int)TypeCarte.Permanente });
            db.Ins("recompense", new { no_typecarte = _Permanente, point = 50, montant = 5m });
            db.Ins("recompense", new { no_typecarte = _Permanente, point = 100, pourcentage = 10m });
            _Membre = db.Ins("membre", new { nom = "Durand" });
            // The day is saved before a sale is created on it, the same order every class here
            // uses.
            var jrn = MetierJourneeVente.AutoCreateVente(_Ctx, DateTime.Today, _D.Magasin, 1, true, true);
            jrn.Sauvegarde(_Ctx);
            _Md = jrn.CreateDebit(_Ctx, _D.Vendeur);
        }

        /// <summary>
        /// Inserts a card for the shared member with 300 points; magasin and fin stay null unless
        /// given, and TriDesCartesEtValidite uses both.
        /// </summary>
        private long Carte(string code, long typecarte, long? magasin = null, DateTime? fin = null)
        {
            return _D.Db.Ins("carte", new { code, no_membre = _Membre, no_typecarte = typecarte, no_magasin = magasin, date_fin = fin, points = 300 });
        }

        [Fact]
        public void CarteParSonCodeEtPointsDesCadeaux()
        {
            Carte("CF1", _Permanente);
            // The code is padded with spaces yet still found, so the lookup trims its input.
            Assert.NotNull(_Md.AddCarte(_Ctx, null, null, null, cfid: " CF1 "));
            Assert.Equal((300, 0), (_Md.GetTotalPoint(), _Md.GetTotalPointUse()));
            Assert.False(_Md.IsCadeauxEnCours());

            // A gift line of quantity 2 worth 50 points each: points used become 2 × 50 = 100, and
            // the line adds 2 gift articles but no amount to the sale total.
            _Md.AddDetail(_Ctx, "111", TAction.Cadeau, 2).InfoCadeaux = new MetierCarteClient.InfoCadeaux { Point = 50 };
            Assert.Equal((300, 100, 2), (_Md.GetTotalPoint(), _Md.GetTotalPointUse(), _Md.GetTotalArticleCadeaux()));
            Assert.True(_Md.IsCadeauxEnCours());
            Assert.Equal(0m, _Md.GetTotalDetail());
            Assert.Equal(new[] { (50, (decimal?)5m, (decimal?)null), (100, null, 10m) }, _Md.GetCadeaux().Select(c => (c.Point, c.Montant, c.Pourcentage)));

            // A zero cash payment matches the zero total before saving.
            _Md.AddModReg("esp", 0m);
            _Md.Sauvegarde(_Ctx);
            // Reloading from the stored no_ligvte shows that the card link and the 100 points used
            // were persisted.
            var lu = MetierDebit.LoadLigVte(_Ctx, (long)_Md.GetPrincipalMagicField("no_ligvte").Valeur);
            Assert.True(lu.IsCarte());
            Assert.Equal(100, lu.GetTotalPointUse());
        }

        [Fact]
        public void UneAutreCarteRetireLesCadeaux()
        {
            Carte("CF1", _Permanente);
            Carte("CF2", _Permanente);
            _Md.AddCarte(_Ctx, null, cfid: "CF1");
            _Md.AddDetail(_Ctx, "111", TAction.Cadeau).InfoCadeaux = new MetierCarteClient.InfoCadeaux { Point = 40 };
            _Md.AddModReg("chq", 0m);
            _Md.AddCadeauBonEnFin(5m);
            // Re-attaching the same card CF1 keeps both the 40-point gift and the end-of-sale
            // voucher.
            _Md.AddCarte(_Ctx, null, cfid: "CF1");
            Assert.Equal((40, true), (_Md.GetTotalPointUse(), _Md.IsBonCadeaux()));

            // Switching to another card drops the points used, removes the gift line entirely and
            // clears the voucher.
            _Md.AddCarte(_Ctx, null, cfid: "CF2");
            Assert.Equal((0, 0, false), (_Md.GetTotalPointUse(), _Md.GetDetVtes().Count, _Md.IsBonCadeaux()));
        }

        [Fact]
        public void BonSurLeReglementCheque()
        {
            Carte("CF1", _Permanente);
            // With no card attached, the voucher request has no effect.
            _Md.AddCadeauBonEnFin(5m);
            Assert.False(_Md.IsBonCadeaux());

            _Md.AddCarte(_Ctx, null, cfid: "CF1");
            _Md.AddModReg("chq", 20m);
            // Given both an amount and a percentage, the assertion expects only the amount: 5
            // counted, 0 percent.
            _Md.AddCadeauBonEnFin(5m, 10m);
            Assert.True(_Md.IsBonCadeaux());
            Assert.Equal((5m, 0m), (_Md.GetTotalMontanBonCadeaux(), _Md.GetTotalP100BonCadeaux()));
            var bon = _Md.GetCadeaux().Last();
            // The voucher shows up as the last reward, with Point -1 and the cheque flag set.
            Assert.Equal((-1, (decimal?)5m, true), (bon.Point, bon.Montant, bon.cheque));

            // A null amount with 10 switches the voucher to a percentage, so the totals become 0
            // and 10.
            _Md.AddCadeauBonEnFin(null, 10m);
            Assert.Equal((0m, 10m), (_Md.GetTotalMontanBonCadeaux(), _Md.GetTotalP100BonCadeaux()));
            Assert.True(_Md.IsCadeauxEnCours());

            _Md.RemoveCadeauBon();
            Assert.False(_Md.IsBonCadeaux());
            // Only the two rewards of the card type remain once the voucher is removed.
            Assert.Equal(2, _Md.GetCadeaux().Count);
        }

        [Fact]
        public void TriDesCartesEtValidite()
        {
            var autreMagasin = _D.Db.Ins("magasin", new { code_magasin = 2 });
            // Three cards: V for the sale's own store, M for the other store, and X with no store
            // but an expiry of yesterday.
            var cartes = new[] { Carte("V", _Permanente, _D.Magasin), Carte("M", _Permanente, autreMagasin), Carte("X", _Permanente, null, DateTime.Today.AddDays(-1)) }
                .Select(no => MetierCarteClient.LoadFromCarteClient(_Ctx, no, null, null).Single()).ToList();
            // Expected split: V is valid, M is kept apart as another store's card, and X lands
            // among the others because it has expired.
            _Md.TriDesCarte(_Ctx, cartes, out var valides, out var magasin, out var autres);
            Assert.Equal(new[] { "V" }, valides.Select(c => c.GetCodes()[0].Code));
            Assert.Equal(new[] { "M" }, magasin.Select(c => c.GetCodes()[0].Code));
            Assert.Equal(new[] { "X" }, autres.Select(c => c.GetCodes()[0].Code));

            var resultats = new List<bool>();
            foreach (var code in new[] { "V", "M", "X" })
            {
                // Each AddCarte replaces the previous card, so IsCarteValide is read for one card
                // at a time; only V passes.
                _Md.AddCarte(_Ctx, null, cfid: code);
                resultats.Add(_Md.IsCarteValide());
            }
            Assert.Equal(new[] { true, false, false }, resultats);
        }

        [Fact]
        public void CarteInconnue()
        {
            // An unknown code and a null code both return null and leave the sale with no card and
            // no points.
            Assert.Null(_Md.AddCarte(_Ctx, null, null, null, cfid: "INCONNUE"));
            Assert.Null(_Md.AddCarte(_Ctx, null, null, null, cfid: null));
            Assert.False(_Md.IsCarte());
            Assert.False(_Md.IsCarteValide());
            Assert.Equal(0, _Md.GetTotalPoint());
        }

        [Fact]
        public void PointsFlottantsDUneCarteTournante()
        {
            // A rotating card type with no rewards, hence the empty GetCadeaux at the end.
            var tournante = _D.Db.Ins("typecarte", new { libelle = "tournante", actioncarte = (int)TypeCarte.Tournante });
            var no = Carte("T", tournante);
            // Floating points of 40, valid through today, are added: 300 + 40 = 340.
            _D.Db.Sql("UPDATE carte SET pointflottant = 40, date_finflottant = @p0 WHERE no_carte = @p1", DateTime.Today, no);
            _Md.AddCarte(_Ctx, no);
            Assert.Equal(340, _Md.GetTotalPoint());
            // After moving the floating end date to yesterday, re-attaching the card by number
            // falls back to the 300 base points, so the end date is checked on each load.
            _D.Db.Sql("UPDATE carte SET date_finflottant = @p0 WHERE no_carte = @p1", DateTime.Today.AddDays(-1), no);
            _Md.AddCarte(_Ctx, no);
            Assert.Equal(300, _Md.GetTotalPoint());
            Assert.Empty(_Md.GetCadeaux());
        }
    }
}
