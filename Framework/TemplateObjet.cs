/*
 * Formats the text of sale-line labels and holds the local settings that pick its parts.
 * FormatString trims, capitalises and joins parts, while ProcedureFormatage builds sub-family
 * labels and turns a ticket code back into its key. TTypeAffichageVte is the bit set, kept in
 * OptionVente under ComportementLocal, that chooses which parts a label shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TemplateObjet
{
    /// <summary>What a sale line's label shows.</summary>
    [Flags]
    public enum TTypeAffichageVte
    {
        REFMODELE = 1,
        LIBMODELE = 2,
        LIBMARQUE = 4,
        LIBCATEGORIE1 = 8,
        LIBNIVEAUX = 16,
        LIB_NIV_2 = 32,
        LIB_ARTICLE = 64,
        LIBTAILLE = 128,
        LIB_MODE_LIB1_CAP_LIB2 = 256
    }

    public static class FormatString
    {
        public static string FormatageCodeBarre(string code)
        {
            // Throws on null; " ab12 " becomes "AB12".
            return code.Trim().ToUpper();
        }

        /// <summary>Capital first letter, the rest in lower case.</summary>
        public static string Style(string texte)
        {
            texte = (texte ?? "").Trim();
            // Null counts as empty, and " hELLO wORLD " gives "Hello world".
            return texte == "" ? "" : char.ToUpper(texte[0]) + texte.Substring(1).ToLower();
        }

        /// <summary>The non-empty parts, joined by a space.</summary>
        public static string SansChaineVide(List<string> items)
        {
            // Only null and "" are dropped; a part made only of spaces stays in.
            return string.Join(" ", items.Where(s => !string.IsNullOrEmpty(s)));
        }

        public static string SansChaineVide(params string[] items)
        {
            return SansChaineVide(items.ToList());
        }
    }

    public static class ProcedureFormatage
    {
        public static string PSousFamille(ralrifen_Systeme.Parametre.MetierParametre parametres, string prefixe, string code, string libelle)
        {
            // A null prefix is dropped, so code "12" and label "SHOES" give "[12] Shoes".
            return FormatString.SansChaineVide(prefixe, $"[{code}]", FormatString.Style(libelle));
        }

        /// <summary>A formatted ticket number "sequence-node" back into its key.</summary>
        public static long PCodeRevert(string code)
        {
            var parts = code.Split('-');
            // The sequence is shifted left 14 bits and the node is ORed in, so "3-5" gives 3<<14 =
            // 49152, then 49152 | 5 = 49157. A code without "-" throws.
            return (long.Parse(parts[0]) << 14) | long.Parse(parts[1]);
        }
    }
}

namespace TemplateObjet.ParamsControl
{
    public class ComportementLocal
    {
        public long TaxeDefault;
        public int TailleDecimal = 2;
        public OptionVente OptionVente = new OptionVente();
    }

    public class OptionVente
    {
        public TTypeAffichageVte TypeAffichageVte;
    }
}
