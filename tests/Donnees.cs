/*
 * Builds the shared fixture in a fresh Base. Each article is a chain of rows: a modele, a critmod,
 * an article row for the store in size s, and a barcode tied to the critmod and size through
 * critcode. Article 111 (list price 50, 20 % tax) has only a past and a future markdown, 222 (list
 * price 30, 5.5 %) has one running today at 20, and 333 (list price 33, 20 %) has none; the sale
 * tests rely on these prices. The sub-family carries the 5.5 % group, the default tax parameter
 * points to the 20 % group, and six payment kinds are seeded with comportement 0 to 5.
 */
using System;

namespace Tests
{
    /// <summary>A store, a vendor, two tax groups, a sub-family, three articles with barcodes, and payment kinds.</summary>
    public class Donnees
    {
        public readonly Base Db = new Base();
        /// <summary>
        /// Row ids kept for the tests; Critmod1 is the critmod of article 111, not an article
        /// number.
        /// </summary>
        public long Magasin, Vendeur, Taxe20, Taxe55, SousFamille, Critmod1, Taille;

        /// <summary>
        /// codeMagasin defaults to 1; ImportTests passes 11 so that imported tickets with store
        /// code 11 match.
        /// </summary>
        public Donnees(int codeMagasin = 1)
        {
            var db = Db;
            Magasin = db.Ins("magasin", new { code_magasin = codeMagasin, nom = "Centre" });
            Vendeur = db.Ins("vendeur", new { code_vendeur = 7, nom = "Paul" });
            Taxe20 = db.Ins("groupe_taxe", new { taxe1 = 20m, code_tva = 1 });
            Taxe55 = db.Ins("groupe_taxe", new { taxe1 = 5.5m, code_tva = 2 });
            // Every parametre row gets the 20 % group as its default tax.
            db.Sql("UPDATE parametre SET taxedefault = @p0", Taxe20);
            SousFamille = db.Ins("classification", new { t_coderef = "RFS1", libelle = "accessoires", no_groupe_taxe = Taxe55 });
            Taille = db.Ins("libtaille", new { libelle = "s", ordre = 1 });
            var marque = db.Ins("marque", new { nom = "nike" });
            var n2 = db.Ins("niveau2", new { libelle = "ville" });
            // Barcode 111 is inserted with code type 0, the other two with type 1.
            Critmod1 = Article("111", 0, "chaussure", 50m, Taxe20, marque, n2);
            Article("222", 1, "sac", 30m, Taxe55, marque, n2);
            Article("333", 1, "ceinture", 33m, Taxe20, marque, n2);
            // Markdown windows: 222's runs from three days ago to three days ahead, so it is
            // always current, while 111's two windows end ten days ago and start in ten days, so
            // 111 sells at its list price.
            db.Ins("prixsolde", new { no_article = No("222"), date_debut = DateTime.Today.AddDays(-3), date_fin = DateTime.Today.AddDays(3), pvs = 20m });
            db.Ins("prixsolde", new { no_article = No("111"), date_debut = DateTime.Today.AddDays(-30), date_fin = DateTime.Today.AddDays(-10), pvs = 40m });
            db.Ins("prixsolde", new { no_article = No("111"), date_debut = DateTime.Today.AddDays(10), date_fin = DateTime.Today.AddDays(30), pvs = 35m });
            // rg gets comportement 0, and ImportTests expects an unknown payment type to land on
            // it.
            foreach (var (type, comportement) in new[] { ("esp", 1), ("chq", 2), ("cc", 3), ("ru", 4), ("bon", 5), ("rg", 0) })
                db.Ins("reglement", new { type_reg = type, libelle = type, comportement });
        }

        /// <summary>
        /// Returns the critmod id; the article row is priced at pva for the fixture store and the
        /// single size.
        /// </summary>
        private long Article(string code, int type, string libelle, decimal pva, long taxe, long marque, long niveau2)
        {
            var modele = Db.Ins("modele", new { code_modele = "m" + code, libelle, no_marque = marque, no_sous_famille = SousFamille, no_groupe_taxe = taxe });
            var critmod = Db.Ins("critmod", new { no_modele = modele, no_niveau2 = niveau2, no_classification = SousFamille, libelle = libelle + " cuir" });
            Db.Ins("article", new { no_critmod = critmod, no_libtaille = Taille, no_magasin = Magasin, pva });
            Db.Ins("critcode", new { no_code = Db.Ins("code", new { code, type }), no_critmod = critmod, no_libtaille = Taille });
            return critmod;
        }

        public long No(string code)
        {
            // Follows the barcode to its article through critcode's (no_critmod, no_libtaille)
            // pair; the cast to long expects exactly one article per code.
            return (long)Db.Sql("SELECT a.no_article FROM article a JOIN critcode USING(no_critmod, no_libtaille) JOIN code c USING(no_code) WHERE c.code = @p0", code);
        }
    }
}
