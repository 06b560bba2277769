/*
 * Tests for the barcode count, the enumeration labels and the SQL helpers, each run against its
 * own new database. The constructor seeds sizes S and M, three models and three barcodes: 123 for
 * MOD1 S, 456 for MOD1 M and 789 for MOD2 S. It also adds orders, a reception, a movement order
 * and a transfer. The tests compare CompareX results with the numbers these rows imply, and check
 * how the context reads nulls, nests queries and builds IN lists.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using RepGestionSQL;
using SaisieCodeBarres;
using torbeZo;
using Xunit;

namespace Tests
{
    public class BuildTests
    {
        private readonly Base _Db;
        private long _C1, _C2, _C3, _S, _M, _E1, _E2, _Reception, _Mvt, _Transfert;

        public BuildTests()
        {
            var db = _Db = new Base();
            _S = db.Ins("libtaille", new { libelle = "S", ordre = 1 });
            _M = db.Ins("libtaille", new { libelle = "M", ordre = 2 });
            long a1s = 0, a1m = 0, a2s, a3s = 0;
            foreach (var (code, no) in new[] { ("MOD1", 1), ("MOD2", 2), ("MOD3", 3) })
            {
                var m = db.Ins("modele", new { code_modele = code, no_marque = db.Ins("marque", new { nom = "Marque" + no }) });
                var c = db.Ins("critmod", new { no_modele = m, no_niveau1 = db.Ins("niveau1", new { libelle = "Homme" }) });
                var a = db.Ins("article", new { no_critmod = c, no_libtaille = _S });
                // MOD1 is the only model with an article in both sizes; MOD2 and MOD3 have only S.
                if (no == 1) { _C1 = c; a1s = a; a1m = db.Ins("article", new { no_critmod = c, no_libtaille = _M }); }
                if (no == 2) { _C2 = c; a2s = a; }
                if (no == 3) { _C3 = c; a3s = a; }
            }
            foreach (var (code, c, t) in new[] { ("123", _C1, _S), ("456", _C1, _M), ("789", _C2, _S) })
                db.Ins("critcode", new { no_code = db.Ins("code", new { code, type = 1 }), no_critmod = c, no_libtaille = t });

            // E1 and E0 share the tag T1; E0 is partly delivered.
            _E1 = db.Ins("entcde", new { tag = "T1" });
            _E2 = db.Ins("entcde", new { tag = "" });
            var e0 = db.Ins("entcde", new { tag = "T1" });
            var l1 = db.Ins("ligcde", new { no_entcde = _E1 });
            // 5 ordered and 1 delivered: the count test expects 4 still awaited for MOD1 S.
            db.Ins("detcde", new { no_ligcde = l1, no_article = a1s, qt_cde = 5L, qt_liv = 1L });
            db.Ins("detcde", new { no_ligcde = l1, no_article = a1m, qt_cde = 2L });
            // E2 orders 3 more of MOD1 M, on top of E1's 2.
            db.Ins("detcde", new { no_ligcde = db.Ins("ligcde", new { no_entcde = _E2 }), no_article = a1m, qt_cde = 3L });
            var l0 = db.Ins("ligcde", new { no_entcde = e0 });
            var ligmvt = db.Ins("ligmvt", new { no_entmvt = db.Ins("entmvt", new { no_entcde = e0 }) });
            // The E0 order with a delivery against it, which feeds the "Autre" figures of the
            // count test.
            db.Ins("detmvt", new { no_ligmvt = ligmvt, no_article = a1s, no_detcde = db.Ins("detcde", new { no_ligcde = l0, no_article = a1s, qt_cde = 10L }), qt_lcde = 6L, qt_reliquat = 4L, qt_liv = 6L });
            db.Ins("detmvt", new { no_ligmvt = ligmvt, no_article = a3s, no_detcde = db.Ins("detcde", new { no_ligcde = l0, no_article = a3s, qt_cde = 2L }), qt_lcde = 2L, qt_liv = 1L });

            _Reception = db.Ins("entrecbar", new { libelle = "R1" });
            db.Ins("reccode", new { no_entrecbar = _Reception, code = "123", qte_d = 1L });
            // A quarantined reception row; the assertions expect its 9 to add nothing to MOD1 M.
            db.Ins("reccode", new { no_entrecbar = _Reception, code = "456", qte_d = 9L, quarantaine = 1 });

            _Mvt = db.Ins("entcde", new { tag = "MVT" });
            // 4 ordered and 1 already moved: the transfer test expects 3 awaited for MOD1 S.
            db.Ins("mvtdet", new { no_mvtlig = db.Ins("mvtlig", new { no_mvtmagasin = _Mvt }), no_article = a1s, qt_cde = 4L, qt_mvtcde = 1L });
            _Transfert = db.Ins("enttrabar", new { libelle = "T" });
            db.Ins("tracode", new { no_enttrabar = _Transfert, code = "123", qte_d = 2L });
            // A quarantined transfer row; the transfer test expects it to add nothing to MOD1 M.
            db.Ins("tracode", new { no_enttrabar = _Transfert, code = "456", qte_d = 1L, quarantaine = 1 });
        }

        private static CompareX.TailleDiff Taille(CompareX x, string codeModele, int ordre)
        {
            // Single throws when the model is missing or appears twice; the index is the size
            // order, 1 for S and 2 for M.
            return x.GetList().Single(c => c.CodeModele == codeModele).TailleDiffs[ordre];
        }

        [Fact]
        public void ComptageContreCommandes()
        {
            var x = new CompareX();
            var ctx = _Db.Contexte();
            x.LoadBonsCde(ctx, new List<long> { _E1, _E2 });
            // Padding and leading zeros are expected to be ignored, so this counts as two scans of
            // 123.
            x.AddCodeBarre(ctx, " 000123 ", 2);
            x.AddCodeBarre(ctx, "456", 5);
            // No such barcode exists; it is expected to raise CptBARInconnus to 1.
            x.AddCodeBarre(ctx, "999", 1);
            // MOD2 S is on no loaded order, so it counts 1 against nothing expected.
            x.AddCodeBarre(ctx, "789", 1);
            x.AddCodeBarresCde(ctx, _Reception);

            var s = Taille(x, "MOD1", 1);
            // Expected 4 from 5 ordered minus 1 delivered; counted 3 from 2 scans plus the
            // reception's 1.
            Assert.Equal((4, 3, 10, 6, "S"), (s.Attendu, s.Saisie, s.AttenduAutre, s.SaisieAutre, s.Libelle));
            var m = Taille(x, "MOD1", 2);
            // Expected 5 from E1's 2 plus E2's 3; counted 5 from the scans alone, the quarantined
            // reception row adding nothing.
            Assert.Equal((5, 5, 0, 0), (m.Attendu, m.Saisie, m.AttenduAutre, m.SaisieAutre));
            var inconnu = Taille(x, "MOD2", 1);
            Assert.Equal((0, 1), (inconnu.Attendu, inconnu.Saisie));
            Assert.Equal(1, x.CptBARInconnus);
            Assert.Equal("Marque1", x.GetList().Single(c => c.CodeModele == "MOD1").Marque);

            var mod1 = x.GetList().Single(c => c.CodeModele == "MOD1");
            var mod3 = x.GetList().Single(c => c.CodeModele == "MOD3");
            Assert.True(mod1.IsErreur());
            Assert.False(mod1.IsAutre());
            Assert.False(mod1.IsAutrePossible());
            Assert.True(mod3.IsAutre());
            Assert.True(mod3.IsAutrePossible());
            // Matches E0's 2 ordered and 1 delivered for MOD3.
            Assert.Equal((2, 1), (mod3.TailleDiffs[1].GetAttendu(true), mod3.TailleDiffs[1].GetSaisie(true)));

            // A model with no article in size M: the scan is still counted, with nothing expected.
            var c4 = _Db.Ins("critmod", new { no_modele = _Db.Ins("modele", new { code_modele = "MOD4" }) });
            _Db.Ins("critcode", new { no_code = _Db.Ins("code", new { code = "790", type = 1 }), no_critmod = c4, no_libtaille = _M });
            // The model has no article in M, yet the scan is still expected to be counted.
            x.AddCodeBarre(ctx, "790", 1);
            Assert.Equal((0, 1, "M"), x.GetList().Where(c => c.CodeModele == null).Select(c => (c.TailleDiffs[2].Attendu, c.TailleDiffs[2].Saisie, c.TailleDiffs[2].Libelle)).Single());
        }

        [Fact]
        public void ComptageContreTransferts()
        {
            var x = new CompareX();
            var ctx = _Db.Contexte();
            x.LoadBonsMvt(ctx, new List<long> { _Mvt });
            x.AddCodeBarresTra(ctx, _Transfert);
            x.AddCodeBarre(ctx, "456", 1);

            // Expected 3 from 4 ordered minus 1 moved; counted 2 from the transfer's 123 row.
            Assert.Equal((3, 2), (Taille(x, "MOD1", 1).Attendu, Taille(x, "MOD1", 1).Saisie));
            // Only the single manual scan counts, the quarantined transfer row adding nothing.
            Assert.Equal((0, 1, "M"), (Taille(x, "MOD1", 2).Attendu, Taille(x, "MOD1", 2).Saisie, Taille(x, "MOD1", 2).Libelle));
            // Single also checks that MOD1 is the only model in the list.
            Assert.True(x.GetList().Single().IsErreur());
        }

        private static string Libelle(System.Enum valeur)
        {
            // Reads the DescriptionAttribute on the enumeration field of that name; the [0] index
            // throws when a member has none.
            return ((DescriptionAttribute)valeur.GetType().GetField(valeur.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false)[0]).Description;
        }

        [Fact]
        public void LibellesDesEnumerations()
        {
            // The labels are compared in the order of the members' values.
            Assert.Equal(new[] { "Aucun", "Montant fixe", "Pourcentage du débit en cours", "(Cette option n'est plus supportée) Selon les articles achetés", "Pourcentage du prochain débit" },
                System.Enum.GetValues(typeof(TypeChAuto)).Cast<System.Enum>().Select(Libelle));
            Assert.Equal(new[] { "Aucune limite dans le temps", "Relative à la date de création de vente", "Prolonger la date de validité à chaque vente", "Date précise dans l'année" },
                System.Enum.GetValues(typeof(Validite)).Cast<System.Enum>().Select(Libelle));
            Assert.Equal(4, (int)TypeChAuto.PourcentageProchainDebit);
        }

        [Fact]
        public void LectureDesNullsEtRequeteDansUnRappel()
        {
            var ctx = _Db.Contexte();
            ctx.SQLReader("SELECT NULL::bigint, NULL::text, NULL::boolean, NULL::numeric", data =>
            {
                // The test pins that reading NULL gives 0, "", false and 0 rather than throwing.
                Assert.Equal((0L, "", false, 0m), (data.DataReader.GetInt64(0), data.DataReader.GetString(1), data.DataReader.GetBoolean(2), data.DataReader.GetDecimal(3)));
            });
            // No row and a NULL value both come back as null.
            Assert.Null(ctx.SQLReader("SELECT no_code FROM code WHERE code = 'aucun'"));
            Assert.Null(ctx.SQLReader("SELECT NULL::text"));
            var codes = new List<string>();
            // A second query runs inside the callback while the first reader is still open; the
            // test expects this to work.
            ctx.SQLReader("SELECT no_code FROM code ORDER BY no_code", data => codes.Add((string)ctx.SQLReader("SELECT code FROM code WHERE no_code = @p0", data.DataReader.GetInt64(0))));
            Assert.Equal(new[] { "123", "456", "789" }, codes);
            // The typed scalar gives 0 when no row matches.
            Assert.Equal(0L, ctx.SqlQueryScalar<long>("SELECT no_code FROM code WHERE code = 'aucun'"));
        }

        [Fact]
        public void ListesIN()
        {
            // Each value is quoted, with its quotes doubled.
            Assert.Equal("'a''b','c'", StringSQL.GenerationINCote(new List<string> { "a'b", "c" }));
            var ctx = _Db.Contexte();
            // The escaped "x'y" matches nothing, so only 123 and 789 are found.
            Assert.Equal(2, ctx.SqlQueryListInt64("SELECT no_code FROM code WHERE code IN(" + StringSQL.GenerationINCote(new List<string> { "123", "789", "x'y" }) + ")").Count);
            // An empty list must still give valid SQL that returns no rows.
            Assert.Empty(ctx.SqlQueryListInt64("SELECT no_code FROM code WHERE no_code IN(" + StringSQL.GenerationIN(new List<long>()) + ")"));
        }
    }
}
