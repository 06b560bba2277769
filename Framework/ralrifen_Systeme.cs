/*
 * Carries what central sends with an imported ticket, loads this database's settings and writes
 * its limit date.
 */
using System;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace ralrifen_Systeme
{
    /// <summary>What central hands on with a ticket to import.</summary>
    public static class MetaCentral
    {
        public class MetaComportement
        {
            public long? NoCaisse;
            public string PrefixClient;
            public bool GestionClient;
            public long? NoClassification;
        }

        public static bool TagExiste(string tag)
        {
            // Null, empty and whitespace-only tags all count as missing.
            return !string.IsNullOrWhiteSpace(tag);
        }
    }
}

namespace ralrifen_Systeme.Parametre
{
    /// <summary>The settings of this database, read from its one parametre row.</summary>
    public class MetierParametre
    {
        public int NUR;
        public ComportementLocal LocalComportement = new ComportementLocal();

        public static MetierParametre Load(ContexteMetier ctx)
        {
            var p = new MetierParametre();
            // The callback fills the fields from the row; when there is no row they keep their
            // defaults, such as TailleDecimal 2.
            ctx.SQLReader("SELECT nur, taxedefault, tailledecimal, typeaffichagevte FROM parametre", data =>
            {
                p.NUR = data.DataReader.GetInt32(0);
                p.LocalComportement.TaxeDefault = data.DataReader.GetInt64(1);
                p.LocalComportement.TailleDecimal = data.DataReader.GetInt32(2);
                // The stored integer is read bit by bit as TTypeAffichageVte, so 129 means
                // REFMODELE and LIBTAILLE.
                p.LocalComportement.OptionVente.TypeAffichageVte = (TTypeAffichageVte)data.DataReader.GetInt32(3);
            });
            return p;
        }

        public void SetDateLimite(ContexteMetier ctx, DateTime date)
        {
            // There is no WHERE clause, so every parametre row gets the date.
            ctx.Execute("UPDATE parametre SET datelimite = @p0", date);
        }
    }
}

namespace ralrifen_Systeme.Utilitaire
{
    public static class CronTache
    {
        /// <summary>
        /// Holds only an error flag for a scheduled task's run.
        /// </summary>
        public class CronTacheRunOutArgs
        {
            public bool IsError;
        }
    }
}
