/*
 * Checks the closing and signing of sales periods: days with MetierJourneeVente.Cloture, months
 * with CalulGrandTotalPeriode, fiscal years with CalulGrandTotalPeriodeExercice, all of them at
 * once with ArchivageAuto, and the export of stored totals. Every sale made by the Vente helper is
 * worth 80, split as 50 at 20 % and 30 at 5.5 %, so every grand total is a sum of 80s. Signed
 * closings write archive files into the folder named by parametre.dossier_archive; the
 * Verification methods read these files and Altere corrupts them. The assertions expect a signed
 * month to be refused while the month before it stands closed but unsigned.
 */
using System;
using System.IO;
using System.Linq;
using evroBex;
using RepGestionBase;
using Xunit;
using TAction = ralrifen_GestionStock.QueVeuxTu.TAction;
using Retour = RepGestionBase.Replication.InsArchive.Return;

namespace Tests
{
    public class Nf525Tests
    {
        private readonly Donnees _D = new Donnees();
        private readonly ContexteReplicateur _Ctx;
        /// <summary>
        /// First day of the current month, the base date for every period the tests close.
        /// </summary>
        private readonly DateTime _Mois = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        public Nf525Tests()
        {
            _Ctx = _D.Db.Contexte();
            // Discards the context's log output.
            _Ctx.Logs.Sortie = TextWriter.Null;
            _D.Db.Ins("societe", new { nom = "Société" });
        }

        /// <summary>A sale of 50 at 20 % and 30 at 5.5 % on that day, its day left open.</summary>
        private MetierJourneeVente Vente(DateTime date)
        {
            // The day is saved before the sale is added. 222's current markdown never covers these
            // past dates, so the two lines are 50 and 30 and the 80 in cash balances.
            var jrn = MetierJourneeVente.AutoCreateVente(_Ctx, date, _D.Magasin, 1, true, true);
            jrn.Sauvegarde(_Ctx);
            var md = jrn.CreateDebit(_Ctx, _D.Vendeur);
            md.AddDetail(_Ctx, "111", TAction.Vente);
            md.AddDetail(_Ctx, "222", TAction.Vente);
            md.AddModReg("esp", 80m);
            md.Sauvegarde(_Ctx);
            // Aligns every stored day's creation date with its sale date, including days added in
            // earlier calls.
            _D.Db.Sql("UPDATE entvte SET datecreate = date_vte");
            return jrn;
        }

        private string Code(DateTime mois)
        {
            // Monthly period code: yyyyMM followed by 1.
            return $"{mois:yyyyMM}1";
        }

        private string[] Archives()
        {
            // Archive files sorted by name, read from the folder stored in parametre.
            return Directory.GetFiles((string)_D.Db.Sql("SELECT dossier_archive FROM parametre")).OrderBy(f => f).ToArray();
        }

        private static bool Altere(string fichier, Func<string, bool> verification)
        {
            var texte = File.ReadAllText(fichier);
            // Flips the eleventh character between 8 and 9 (any other character becomes 9), so the
            // file always changes; a file shorter than 11 characters throws.
            File.WriteAllText(fichier, texte.Substring(0, 10) + (texte[10] == '9' ? '8' : '9') + texte.Substring(11));
            return verification(fichier);
        }

        [Fact]
        public void ClotureMensuelleSignee()
        {
            var mois = _Mois.AddMonths(-3);
            // Two days in the same month, the first closed and the second left open; the monthly
            // closing is expected to close the open day as well.
            Vente(mois.AddDays(1)).Cloture(_Ctx);
            Vente(mois.AddDays(2));
            Assert.Equal((int)Retour.NONE, MetierGrandTotalPeriode.CalulGrandTotalPeriode(_Ctx, mois.AddDays(5), true));

            Assert.Equal(0L, (long)_D.Db.Sql("SELECT count(*) FROM entvte WHERE NOT cloture OR NOT findejournee"));
            var ligne = ((string)_D.Db.Sql("SELECT concat_ws(' ', montantpartaux, gt, gtp, gtr, gt_dv, gtp_dv, gtr_dv, version, terminer, signature IS NOT NULL, heurecloture IS NOT NULL) FROM grandtotalperiode WHERE code_grandtotalperiode = @p0", Code(mois)));
            // Two sales of 80: 2 × 30 = 60 at 5.5 % and 2 × 50 = 100 at 20 % appear as 550:6000
            // and 2000:10000 (rates and amounts times 100), and every grand total is 160.
            Assert.Equal("550:6000|2000:10000 160.00 160.00 160.00 160.00 160.00 160.00 8 t t t", ligne);
            // datelimite moves to the first day of the month after the closed one.
            Assert.Equal(mois.AddMonths(1), (DateTime)_D.Db.Sql("SELECT datelimite FROM parametre"));

            var archive = Archives().Single();
            Assert.True(MetierGrandTotalPeriode.VerificationGrandTotalPeriode(archive));
            // A monthly archive fails the fiscal-year check, and a one-character change makes it
            // fail the monthly check too.
            Assert.False(MetierGrandTotalPeriode.VerificationGrandTotalPeriodeExercice(archive));
            Assert.False(Altere(archive, MetierGrandTotalPeriode.VerificationGrandTotalPeriode));

            // Closing the same month again, closing the month that holds today, and closing the
            // next month give three different results; the next month has gt 0 but carries 160 in
            // gtp and gtr.
            Assert.Equal((int)Retour.NONECLOTED, MetierGrandTotalPeriode.CalulGrandTotalPeriode(_Ctx, mois, true));
            Assert.Equal((int)Retour.NONECLOTURDATEDEFIN, MetierGrandTotalPeriode.CalulGrandTotalPeriode(_Ctx, DateTime.Today, true));
            Assert.Equal((int)Retour.NONE, MetierGrandTotalPeriode.CalulGrandTotalPeriode(_Ctx, mois.AddMonths(1), true));
            Assert.Equal("0.00 160.00 160.00", (string)_D.Db.Sql("SELECT concat_ws(' ', gt, gtp, gtr) FROM grandtotalperiode WHERE code_grandtotalperiode = @p0", Code(mois.AddMonths(1))));
        }

        [Fact]
        public void JourneeJamaisOuverte()
        {
            // A day row inserted directly, never opened through AutoCreateVente.
            var no = _D.Db.Ins("entvte", new { no_magasin = _D.Magasin, caisse = (short)1, date_vte = DateTime.Today });
            var jrn = MetierJourneeVente.LoadEntVte(_Ctx, no, true, true);
            // Closing an unopened day returns NonOuverte with a non-empty description and leaves
            // cloture false.
            Assert.Equal((int)MetierJourneeVente.RetourCloture.NonOuverte, jrn.Cloture(_Ctx));
            Assert.NotEqual("", MetierJourneeVente.DescriptionErreurCloture(jrn.Cloture(_Ctx)));
            // Store code 1 comes from the fixture's default store.
            Assert.Equal(1, jrn.GetCodeMagasin());
            Assert.False((bool)_D.Db.Sql("SELECT cloture FROM entvte"));
        }

        [Fact]
        public void ClotureNonSigneePuisMoisSuivant()
        {
            var mois = _Mois.AddMonths(-5);
            Vente(mois.AddDays(3));
            // A closing without signing: version 0, no signature, gtp and gtr at 0 while gt is 80,
            // and no archive folder is created.
            Assert.Equal((int)Retour.NONE, MetierGrandTotalPeriode.CalulGrandTotalPeriode(_Ctx, mois, false));
            Assert.Equal("550:3000|2000:5000 80.00 0.00 0.00 0 f", (string)_D.Db.Sql("SELECT concat_ws(' ', montantpartaux, gt, gtp, gtr, version, signature IS NOT NULL) FROM grandtotalperiode"));
            Assert.False(Directory.Exists((string)_D.Db.Sql("SELECT dossier_archive FROM parametre")));
            Assert.Equal((int)Retour.NONECLOTURPRECEDENT, MetierGrandTotalPeriode.CalulGrandTotalPeriode(_Ctx, mois.AddMonths(1), true));
        }

        [Fact]
        public void ClotureExercice()
        {
            Vente(new DateTime(2019, 6, 10));
            // Two identical calls close two successive fiscal years: the first holds the sale (gt
            // 80), the second has gt 0 and carries 80 in gtp.
            Assert.Equal((int)Retour.NONE, MetierGrandTotalPeriode.CalulGrandTotalPeriodeExercice(_Ctx, DateTime.Today, true));
            Assert.Equal((int)Retour.NONE, MetierGrandTotalPeriode.CalulGrandTotalPeriodeExercice(_Ctx, DateTime.Today, true));
            Assert.Equal(new[] { "2019121 80.00 80.00 t", "2020121 0.00 80.00 t" }, _Ctx.SqlQueryListInt64("SELECT no_grandtotalperiodeexercice FROM grandtotalperiodeexercice ORDER BY 1")
                .Select(no => (string)_D.Db.Sql("SELECT concat_ws(' ', code_grandtotalperiodeexercice, gt, gtp, terminer) FROM grandtotalperiodeexercice WHERE no_grandtotalperiodeexercice = @p0", no)));

            // The first archive by name is checked with the fiscal-year verifier, then corrupted.
            var archive = Archives().First();
            Assert.True(MetierGrandTotalPeriode.VerificationGrandTotalPeriodeExercice(archive));
            Assert.False(Altere(archive, MetierGrandTotalPeriode.VerificationGrandTotalPeriodeExercice));
        }

        [Fact]
        public void ArchivageAutomatique()
        {
            // Each month also closes the next fiscal year due: enough months for every year since 2019.
            var mois = DateTime.Today.Year - 2019 + 2;
            // One sale on the tenth day of the oldest month.
            Vente(_Mois.AddMonths(-mois).AddDays(9));
            var sortie = new ralrifen_Systeme.Utilitaire.CronTache.CronTacheRunOutArgs();
            MetierGrandTotalPeriode.ArchivageAuto(_Ctx, sortie);
            Assert.False(sortie.IsError);
            // mois - 1 months end up signed, along with one closed fiscal year for each year from
            // the sale's year up to last year.
            Assert.Equal(mois - 1L, (long)_D.Db.Sql("SELECT count(*) FROM grandtotalperiode WHERE terminer AND signature IS NOT NULL"));
            Assert.Equal(DateTime.Today.Year - 2019L, (long)_D.Db.Sql("SELECT count(*) FROM grandtotalperiodeexercice WHERE terminer"));

            // A second run adds no row: the combined count equals the first run's totals.
            MetierGrandTotalPeriode.ArchivageAuto(_Ctx, sortie);
            Assert.False(sortie.IsError);
            Assert.Equal(mois - 1L + DateTime.Today.Year - 2019, (long)_D.Db.Sql("SELECT (SELECT count(*) FROM grandtotalperiode) + (SELECT count(*) FROM grandtotalperiodeexercice)"));
        }

        [Fact]
        public void Export()
        {
            Vente(_Mois.AddMonths(-3));
            MetierGrandTotalPeriode.CalulGrandTotalPeriode(_Ctx, _Mois.AddMonths(-3), true);
            MetierGrandTotalPeriode.CalulGrandTotalPeriodeExercice(_Ctx, DateTime.Today, true);
            // A ticket total and a daily total dated now fall inside the export window, while the
            // daily total dated long ago falls outside it and is expected to be left out.
            _D.Db.Ins("grandticket", new { no_ligvte = 5L, montantpartaux = "2000:5000", gt = 50m, gtr = 50m, gtp = 50m, heurecloture = DateTime.Now, signature = "s1" });
            _D.Db.Ins("grandtotal", new { code_grandtotal = "202612011", montantpartaux = "2000:5000", gt = 50m, gtr = 50m, gtp = 50m, heurecloture = DateTime.Now, signature = "s2" });
            _D.Db.Ins("grandtotal", new { code_grandtotal = "201001011", heurecloture = new DateTime(2010, 1, 1), signature = "hors" });

            var fichier = Path.GetTempFileName();
            // The export window runs from yesterday to tomorrow.
            MetierGrandTotalPeriode.Export(_Ctx, fichier, 1, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));
            var lignes = File.ReadAllLines(fichier);
            // Each line's second field gives its kind; the expected order is ticket, daily,
            // monthly, fiscal year, with no line for the out-of-window row.
            Assert.Equal(new[] { "grandticket", "periodejournalière", "periodemensuel", "periodeexercice" }, lignes.Select(l => l.Split(',')[1]));
            // Amounts are exported times 100, so 50 becomes 5000 and the month's 80 becomes 8000;
            // the signature is the last field.
            Assert.StartsWith("202612011,periodejournalière,20261201,2000:5000,5000,5000,5000,", lignes[1]);
            Assert.EndsWith(",s2", lignes[1]);
            Assert.StartsWith(Code(_Mois.AddMonths(-3)) + ",periodemensuel," + $"{_Mois.AddMonths(-3):yyyyMM},550:3000|2000:5000,8000,8000,8000,", lignes[2]);
        }
    }
}
