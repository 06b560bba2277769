/*
 * Fills an empty database with a store, a seller, a tax group, a sub-family, a payment type, a
 * size and one order line carrying two articles, each ordered 3 times. It then builds a web sale
 * of both articles paid by card, turns it into a ticket and prints its lines and totals. Finally
 * it counts scanned barcodes against the order and marks each size whose count differs from what
 * was ordered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using evroBex;
using RepGestionSQL;
using SaisieCodeBarres;

// A sale through WebConnect, then a barcode count of an order, on a database made from sql/schema.sql.
var ctx = new ContexteMetier(Environment.GetEnvironmentVariable("ENTERPRISE_DB"));
// The placeholders are numbered by position: three values give "@p0, @p1, @p2". The key comes back
// from no_<table>; the table and column names are interpolated into the text, while the values
// travel as parameters.
long Ins(string table, string colonnes, params object[] values) =>
    (long)ctx.SQLReader($"INSERT INTO {table} ({colonnes}) VALUES (@p{string.Join(", @p", Enumerable.Range(0, values.Length))}) RETURNING no_{table}", values);

var magasin = Ins("magasin", "code_magasin, nom", 1, "Centre");
Ins("vendeur", "code_vendeur, nom", 7, "Paul");
var taxe = Ins("groupe_taxe", "taxe1, code_tva", 20m, 1);
var sousFamille = Ins("classification", "t_coderef, libelle, no_groupe_taxe", "VET", "Vêtements", taxe);
Ins("reglement", "type_reg, libelle, comportement", "CC", "Carte bancaire", 3);
var taille = Ins("libtaille", "libelle, ordre", "M", 1);
var commande = Ins("entcde", "tag", "");
var ligne = Ins("ligcde", "no_entcde", commande);
foreach (var (code, libelle, prix) in new[] { ("3700000000011", "chemise", 40m), ("3700000000028", "pantalon", 60m) })
{
    var modele = Ins("modele", "code_modele, libelle, no_sous_famille, no_groupe_taxe", "M-" + libelle, libelle, sousFamille, taxe);
    var critmod = Ins("critmod", "no_modele", modele);
    var article = Ins("article", "no_critmod, no_libtaille, no_magasin, pva", critmod, taille, magasin, prix);
    Ins("critcode", "no_code, no_critmod, no_libtaille", Ins("code", "code, type", code, 1), critmod, taille);
    // Both articles sit on the same order line with 3 ordered, which is what the count below is
    // checked against.
    Ins("detcde", "no_ligcde, no_article, qt_cde", ligne, article, 3L);
}

var vente = new MetierDebit.WebConnectVenteUpdateable { RefExt = "CMD-1" };
vente.Details.Add(new MetierDebit.WebConnectDetailVente { SKU = "3700000000011", Qte = 2, MontantTTC = 80m });
// 80 for the shirts plus 54 for the trousers makes 134, the exact card amount below, so payments
// and lines balance.
vente.Details.Add(new MetierDebit.WebConnectDetailVente { SKU = "3700000000028", Qte = 1, MontantTTC = 54m, RemiseTTC = 6m });
vente.Reglements.Add(new MetierDebit.WebConnectReglement { Code = "CC", Montant = 134m, TransactionId = "TX-42" });
var debit = vente.CreateMetierDebit(ctx, false, false, "WEB", 1, 7, magasin);
foreach (var dv in debit.GetDetVtes())
    Console.WriteLine($"{dv.FormatDescriptif(),-30} {dv.QT_Vte,3} {dv.PVT,8}");
Console.WriteLine($"{"Total",-30} {debit.GetTotalArticle(),3} {debit.GetTotalDetail(),8}");

var comptage = new CompareX();
comptage.LoadBonsCde(ctx, new List<long> { commande });
// 3 shirts scanned against 3 ordered: no gap.
comptage.AddCodeBarre(ctx, "3700000000011", 3);
// 2 trousers scanned against 3 ordered, so this size is printed with the gap marker.
comptage.AddCodeBarre(ctx, "3700000000028", 2);
foreach (var c in comptage.GetList())
    foreach (var t in c.TailleDiffs.Values)
        Console.WriteLine($"{c.CodeModele,-12} {t.Libelle} attendu {t.Attendu} saisi {t.Saisie}{(t.Attendu != t.Saisie ? "  <- écart" : "")}");
