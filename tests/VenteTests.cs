/*
 * Covers building a sale line by line with MetierDebit: list, markdown and promotion prices,
 * returns, gifts, discounts spread over lines, payment balance, line labels, and store pricing
 * without tax. Each test gets a fresh fixture and one open day for store 1, register 1, with a
 * sale _Md on it. Lines are added with AddDetail by barcode, by article number, by critmod and
 * size, or by sub-family with a quantity and price; payments are added with AddModReg.
 * Calcule_Remise_Article spreads the ru payment across the lines, and Sauvegarde followed by
 * LoadLigVte checks what was stored.
 */
using System;
using System.Linq;
using evroBex;
using RepCommon;
using RepGestionBase;
using TemplateObjet;
using Xunit;
using TAction = ralrifen_GestionStock.QueVeuxTu.TAction;

namespace Tests
{
    public class VenteTests
    {
        private readonly Donnees _D = new Donnees();
        private readonly ContexteReplicateur _Ctx;
        private readonly MetierDebit _Md;

        public VenteTests()
        {
            _Ctx = _D.Db.Contexte();
            var jrn = MetierJourneeVente.AutoCreateVente(_Ctx, DateTime.Today, _D.Magasin, 1, true, true);
            jrn.Sauvegarde(_Ctx);
            _Md = jrn.CreateDebit(_Ctx, _D.Vendeur);
        }

        [Fact]
        public void VenteEnregistreePuisRelue()
        {
            _Md.AddDetail(_Ctx, "111", TAction.Vente, 2);
            _Md.AddDetail(_Ctx, "222", TAction.Vente);
            _Md.AddDetail(_Ctx, _D.SousFamille, 1, 15m);
            _Md.AddModReg("esp", 135m);
            // Two 111s at list price 50 make 100, 222 sells at its current markdown of 20 instead
            // of 30, and the sub-family line is 15 with no list price: 100 + 20 + 15 = 135,
            // matching the 135 in cash.
            _Md.Sauvegarde(_Ctx);

            var lu = MetierDebit.LoadLigVte(_Ctx, (long)_Md.GetPrincipalMagicField("no_ligvte").Valeur);
            Assert.False(lu.IsCreation());
            var lignes = lu.GetDetVtes();
            Assert.Equal(new[] { 2, 1, 1 }, lignes.Select(l => l.QT_Vte));
            Assert.Equal(new[] { 50m, 30m, 0m }, lignes.Select(l => l.PV));
            Assert.Equal(new[] { 100m, 20m, 15m }, lignes.Select(l => l.PVT));
            Assert.Equal(new[] { StatutVte.SansPrix, StatutVte.AvecPrixSolde, StatutVte.SansPrix }, lignes.Select(l => l.Statut));
            // Tax factors come from the article's modele group, and for the sub-family line from
            // the classification's 5.5 % group.
            Assert.Equal(new[] { 1.20m, 1.055m, 1.055m }, lignes.Select(l => l.Taxe1));
            Assert.Equal(new[] { "[111] Chaussure", "[222] Sac", "[RFS1] Accessoires" }, lignes.Select(l => l.FormatDescriptif()));
            Assert.Equal(135m, lu.GetTotalDetail());
            // The article count is the sum of quantities, 2 + 1 + 1.
            Assert.Equal(4, lu.GetTotalArticle());
            Assert.Equal(135m, (decimal)_D.Db.Sql("SELECT sum(pvtttc) FROM detvte"));
        }

        [Fact]
        public void RetourEtPrixDeSolde()
        {
            var retour = _Md.AddDetail(_Ctx, "111", TAction.Retour);
            var solde = _Md.AddDetail(_Ctx, "111", TAction.Solde);
            var retourSolde = _Md.AddDetail(_Ctx, "111", TAction.RetourSolde);
            // A plain return uses the list price 50, while Solde takes 35 and RetourSolde 40,
            // which are 111's future and past markdown prices, even though neither window covers
            // today.
            Assert.Equal((-1, -50m), (retour.QT_Vte, retour.PVT));
            Assert.Equal((1, 35m, StatutVte.AvecPrixSolde), (solde.QT_Vte, solde.PVT, solde.Statut));
            Assert.Equal((-1, -40m), (retourSolde.QT_Vte, retourSolde.PVT));
            // A code made of zeros inside spaces throws UEG_Exception, whereas the unknown 0999 in
            // LibellesDesLignes gives a placeholder line.
            Assert.Equal(16777397, Assert.Throws<UEG_Exception>(() => _Md.AddDetail(_Ctx, " 000 ", TAction.Vente)).Numero);
        }

        [Fact]
        public void RemiseTicketRepartie()
        {
            _Md.AddDetail(_Ctx, "111", TAction.Vente);
            _Md.AddDetail(_Ctx, "333", TAction.Vente);
            _Md.AddDetail(_Ctx, "333", TAction.Vente);
            // ru is the discount payment kind, the one RechercherReg finds under
            // ComportementReglement.Remise.
            _Md.AddModReg("ru", 10m);
            _Md.Calcule_Remise_Article();
            // 10 is spread over 50 + 33 + 33 = 116: each 33 line gets 2.84, and the 111 line gets
            // 4.32 so the shares add to exactly 10; the overall rate is 10 / 116 = 8.6207 %.
            Assert.Equal(new[] { 4.32m, 2.84m, 2.84m }, _Md.GetDetVtes().Select(l => l.RemiseTTC));
            Assert.Equal(8.6207m, Math.Round(_Md.PourcentageRemiseTotal(), 4));

            // Setting both payments to zero and recomputing clears every line's discount.
            _Md.AddModReg("esp", 106m).Rg = 0m;
            _Md.RechercherReg(ComportementReglement.Remise, null).Rg = 0m;
            _Md.Calcule_Remise_Article();
            Assert.All(_Md.GetDetVtes(), l => Assert.Equal(0m, l.RemiseTTC));
        }

        [Fact]
        public void LigneSansPrixEtRemiseRegleeApres()
        {
            _Md.AddDetail(_Ctx, "222", TAction.Vente);
            _Md.AddDetail(_Ctx, _D.SousFamille, 2, 5m);
            _Md.AddDetail(_Ctx, _D.SousFamille, 2);
            // 33.33 matches 222's markdown of 10 (30 down to 20) over its list price of 30; the
            // sub-family lines have no list price.
            Assert.Equal(33.33m, Math.Round(_Md.PourcentageRemiseTotal(), 2));
            // 3 + 27 = 30, which equals the lines' 20 + 10 + 0, so CheckData passes.
            _Md.AddModReg("ru", 3m);
            _Md.AddModReg("esp", 27m);
            Assert.True(_Md.CheckData(_Ctx, out _));
            _Md.Sauvegarde(_Ctx);

            var lu = MetierDebit.LoadLigVte(_Ctx, (long)_Md.GetPrincipalMagicField("no_ligvte").Valeur);
            Assert.Equal(new[] { 20m, 10m, 0m }, lu.GetDetVtes().Select(l => l.PVT));
            // The discount of 3 splits as 2 and 1 in proportion to 20 and 10, and the zero-price
            // line gets none.
            Assert.Equal(new[] { 2m, 1m, 0m }, lu.GetDetVtes().Select(l => l.RemiseTTC));
        }

        [Fact]
        public void LibellesDesLignes()
        {
            var ligne = _Md.AddDetail(_Ctx, "111", TAction.Vente);
            Assert.Equal("[111] Chaussure", ligne.FormatDescriptif());
            // The display format is read when a line is formatted, so ligne, created before the
            // change, follows the new setting.
            Assert.Equal("Chaussure", ligne.FormatDescriptifAfficheur());
            _Ctx.UserParams.LocalComportement.OptionVente.TypeAffichageVte = TTypeAffichageVte.LIB_MODE_LIB1_CAP_LIB2;
            Assert.Equal("[111] Nike Accessoires Chaussure Ville", _Md.AddDetail(_Ctx, "111", TAction.Vente).FormatDescriptif());
            _Ctx.UserParams.LocalComportement.OptionVente.TypeAffichageVte = TTypeAffichageVte.REFMODELE | TTypeAffichageVte.LIBTAILLE;
            Assert.Equal("M111 (S)", ligne.FormatDescriptifAfficheur());

            // An unknown code still produces a line, and the leading zero is dropped from its
            // label.
            var inconnu = _Md.AddDetail(_Ctx, "0999", TAction.Vente);
            Assert.Equal("[999] Article inexistant", inconnu.FormatDescriptif());
            Assert.True(inconnu.IsCodeInexistant());
            Assert.False(ligne.IsCodeInexistant());
        }

        [Fact]
        public void ReglementsEquilibres()
        {
            _Md.AddDetail(_Ctx, "111", TAction.Vente);
            _Md.AddModReg("esp", 40m);
            // An unknown payment code adds nothing and returns null.
            Assert.Null(_Md.AddModReg("xyz", 10m));
            _Md.CheckData(_Ctx, out var codes);
            // 40 against 50 leaves one error code; the upper-case CHQ for 10 is still found and
            // balances the sale.
            Assert.Equal(new[] { 2 }, codes);
            _Md.AddModReg("CHQ", 10m);
            _Md.CheckData(_Ctx, out codes);
            Assert.Empty(codes);
        }

        [Fact]
        public void PrixAutomatiquesCadeauEtQuarantaine()
        {
            // A promotion for today at 18 takes precedence over 222's markdown at 20, so
            // RemiseArtTTC is 30 - 18 = 12.
            _D.Db.Ins("prixsolde", new { no_article = _D.No("222"), date_debut = DateTime.Today, date_fin = DateTime.Today, pvs = 18m, promo = true });
            var promo = _Md.AddDetail(_Ctx, "222", TAction.Vente);
            Assert.Equal((StatutVte.AvecPrixPromo, 18m, 12m), (promo.Statut, promo.PVT, promo.RemiseArtTTC));
            // A gift line is Offert, priced at 0.
            var cadeau = _Md.AddDetail(_Ctx, "111", TAction.Cadeau);
            Assert.Equal((StatutVte.Offert, 0m), (cadeau.Statut, cadeau.PVT));

            _D.Db.Sql("UPDATE modele SET quarantaine = 1 WHERE code_modele = 'm333'");
            // A modele in quarantine is not added, so two lines remain.
            _Md.AddDetail(_Ctx, "333", TAction.Vente);
            Assert.Equal(2, _Md.GetDetVtes().Count);
        }

        [Fact]
        public void LignesParArticleSansCodeInterne()
        {
            // By article number, PV is the list price 30 and PVT the current markdown 20.
            Assert.Equal((30m, 20m), (_Md.AddDetail(_Ctx, _D.No("222"), TAction.Vente).PV, _Md.GetDetVtes()[0].PVT));
            // A critmod with no article row gives a line priced at 0.
            var sansArticle = _D.Db.Ins("critmod", new { no_modele = _D.Db.Sql("SELECT no_modele FROM critmod WHERE no_critmod = @p0", _D.Critmod1) });
            Assert.Equal(0m, _Md.AddDetail(_Ctx, sansArticle, _D.Taille).PVT);
        }

        [Fact]
        public void JourneeRetrouveeEtMagasinHorsTaxe()
        {
            var jrn = MetierJourneeVente.AutoCreateVente(_Ctx, DateTime.Today, _D.Magasin, 1, true, true);
            // The constructor's day for register 1 is found again, while register 2 gets a new
            // one.
            Assert.False(jrn.IsCreation());
            Assert.True(MetierJourneeVente.AutoCreateVente(_Ctx, DateTime.Today, _D.Magasin, 2, true, true).IsCreation());

            _D.Db.Sql("UPDATE magasin SET enpvht = true");
            var ligne = MetierJourneeVente.AutoCreateVente(_Ctx, DateTime.Today, _D.Magasin, 1, true, true).CreateDebit(_Ctx, _D.Vendeur).AddDetail(_Ctx, _D.No("111"), TAction.Vente, 1, 10m);
            // With the store pricing excluding tax, 10 is the unit price before tax and PVT adds
            // 111's 20 %: 10 × 1.2 = 12.
            Assert.Equal((10m, 12m), (ligne.PvUHT, ligne.PVT));
        }
    }
}
