/*
 * Builds and signs monthly and fiscal-year grand-total records for the current NUR (the value
 * matched against the low 14 bits of sale and record numbers), and exports signed totals to a text
 * file. ArchivageAuto walks month by month from the month after the last archived one up to the
 * current month, calling the monthly closing and then the fiscal-year closing each time. Both
 * closings follow the same steps: check the period is over and not yet closed, sum detvte amounts
 * per tax rate, chain running totals from the previous record when signing, then send replication
 * instructions. Export reads four grand-total tables back into comma-separated lines.
 */
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace evroBex
{
    /// <summary>
    /// Business class bound to the grandtotalperiode table; its public statics are thin entry
    /// points into the nested GenerationArchive worker and into Replication.InsArchive.
    /// </summary>
    public class MetierGrandTotalPeriode : CMetier
    {
        /// <summary>
        /// Table class created in NewClass; NewClass is the only place in this class that assigns
        /// it.
        /// </summary>
        private TClassTable _GrandTotalPeriode;

        /// <summary>
        /// Private so instances are not created directly; the public API is all static.
        /// </summary>
        private MetierGrandTotalPeriode()
        {
        }

        /// <summary>
        /// Table reference naming the grandtotalperiode table for the generic table layer.
        /// </summary>
        class Ref_GrandTotalPeriode : TRefTable
        {
            /// <summary>
            /// The construction event handler is empty, so building this reference adds no extra
            /// setup beyond the table name.
            /// </summary>
            public Ref_GrandTotalPeriode() : base("grandtotalperiode")
            {
                EvConstruction += delegate (Object sender, EventArgsConstruction e)
                {
                };
            }
        }

        /// <summary>
        /// Creates the single table class for this business object and keeps it in
        /// _GrandTotalPeriode before returning it as a one-element array.
        /// </summary>
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            _GrandTotalPeriode = new TClassTables(Parent, new Ref_GrandTotalPeriode(), ContexteCMetier);
            return new TClassTable[] { _GrandTotalPeriode };
        }

        /// <summary>
        /// Returns an empty list, so no data checks are reported for this table.
        /// </summary>
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        /// <summary>
        /// Stateless worker holding the two closing routines; each static wrapper builds a fresh
        /// instance per call, so nothing is shared between runs.
        /// </summary>
        class GenerationArchive
        {
            public GenerationArchive()
            {
            }

            /// <summary>
            /// Closes one calendar month for the NUR and returns an InsArchive.Return code as an
            /// int: NONE on success, NONECLOTURDATEDEFIN when too early, ERROR when a sales day
            /// cannot be closed, NONECLOTED when already finished, NONECLOTURPRECEDENT when the
            /// previous month is unsigned. Signe selects the signed path, which chains running
            /// totals, signs, archives, marks the row finished and moves the date limit.
            /// </summary>
            public int CalulGrandTotalPeriode(ContexteReplicateur ContexteMetier, DateTime DateTraitement, bool Signe)
            {
                // Column values for the grandtotalperiode row, filled in order and written in one
                // instruction at the end.
                List<Replication.Field> listField = new List<Replication.Field>();

                // Moves to day 1 of the processing month: day 15 gives AddDays(-14). dtfin is day
                // 1 two months later, so a month can only be closed once the whole following month
                // has passed.
                var dtdeb = DateTraitement.AddDays(1 - DateTraitement.Day);
                var dtfin = dtdeb.AddMonths(2);
                //On refuse le traitement de la fin de mois tant que l'on est dans la date
                if (DateTime.Now < dtfin)
                    return (int)Replication.InsArchive.Return.NONECLOTURDATEDEFIN;

                //On recherche les ventes non clôturées ayant une date inférieure et on les clôture.
                if ((long)ContexteMetier.SQLReader($"SELECT count(*) FROM entvte WHERE ouverture is not null and (cloture = false or cloture  is null) and no_entvte & 16383 = {ContexteMetier.NUR} and date_vte < '{StringSQL.FormatSQLDate(dtdeb.AddMonths(1))}'") != 0)
                {
                    // First pass over open sales days of this NUR, in sale-date order, closing
                    // each without checking the result. The filter keeps days with no day-end or
                    // closing flag whose number is at most the highest such number dated before
                    // the end of the month, or that were created before that end.
                    foreach (var nvte in ContexteMetier.SqlQueryListInt64($"SELECT no_entvte FROM entvte WHERE " +
                        $" ouverture is not null and (findejournee = false or findejournee  is null or cloture = false or cloture  is null) and no_entvte & 16383 = {ContexteMetier.NUR} and " +
                        $" (no_entvte <= (SELECT MAX(no_entvte) FROM entvte WHERE ouverture is not null and (findejournee = false or findejournee  is null or cloture = false or cloture  is null) and no_entvte & 16383 = {ContexteMetier.NUR} and date_vte < '{StringSQL.FormatSQLDate(dtdeb.AddMonths(1))}') or datecreate < '{StringSQL.FormatSQLDate(dtdeb.AddMonths(1))}') ORDER BY date_vte, no_entvte & 16383 , no_entvte >> 14"))
                    {
                        // The two true flags are passed through to LoadEntVte as they stand.
                        var jrn = MetierJourneeVente.LoadEntVte(ContexteMetier, nvte, true, true);
                        jrn.Cloture(ContexteMetier);
                    }

                    // Second pass with the same filter, ordered only by NUR bits then the number's
                    // upper bits (no_entvte >> 14). Here each Cloture result is checked, so one
                    // failing day stops the whole monthly closing.
                    foreach (var nvte in ContexteMetier.SqlQueryListInt64($"SELECT no_entvte FROM entvte WHERE " +
                        $" ouverture is not null and (findejournee = false or findejournee  is null or cloture = false or cloture  is null) and no_entvte & 16383 = {ContexteMetier.NUR} and " +
                        $" (no_entvte <= (SELECT MAX(no_entvte) FROM entvte WHERE ouverture is not null and (findejournee = false or findejournee  is null or cloture = false or cloture  is null) and no_entvte & 16383 = {ContexteMetier.NUR} and date_vte < '{StringSQL.FormatSQLDate(dtdeb.AddMonths(1))}') or datecreate < '{StringSQL.FormatSQLDate(dtdeb.AddMonths(1))}') ORDER BY no_entvte & 16383 , no_entvte >> 14"))
                    {
                        var jrn = MetierJourneeVente.LoadEntVte(ContexteMetier, nvte, true, true);
                        var ret = jrn.Cloture(ContexteMetier);
                        // Results above RetourCloture.Fermer count as failures; the warning names
                        // date, shop and till of the day before returning ERROR, leaving no
                        // grand-total row written.
                        if (ret > (int)MetierJourneeVente.RetourCloture.Fermer)
                        {
                            ContexteMetier.Logs.Warning("La journée du : {0:d} magasin {2} caisse {1} : {3}".StringFormat(jrn.GetEntVteDateVte(), jrn.GetEntVteCaisse(), jrn.GetCodeMagasin(), MetierJourneeVente.DescriptionErreurCloture(ret)));
                            return (int)Replication.InsArchive.Return.ERROR;
                        }
                    }
                }

                // Record key: the six digits of the month followed by the NUR digits.
                // ArchivageAuto and Export rely on this layout when they take the first six
                // characters as the month and the rest as the NUR.
                var ids_report = $"{dtdeb:yyyyMM}{ContexteMetier.NUR}";
                ContexteMetier.Logs.NF525.Audit330_InitialisationPeriode("Clôture mensuel : {0:yyyyMM}-{1}".StringFormat(dtdeb, ContexteMetier.NUR));

                // Stays null if no row exists for this key; a row that exists but is not finished
                // lets the run continue and rewrite it.
                bool? cloture = null;
                ContexteMetier.SQLReader($"SELECT terminer is not null and terminer FROM grandtotalperiode WHERE code_grandtotalperiode = {ids_report}", delegate (SQLReaderResult data)
                {
                    cloture = data.DataReader.GetBoolean(0);
                });

                //Si la cloture de ce mois est déjà faite c'est bon
                if (cloture.HasValue && cloture.Value == true)
                    return (int)Replication.InsArchive.Return.NONECLOTED;

                // The period-closing audit entry is written only on the signed path; the
                // initialisation entry above is written in both cases.
                if (Signe)
                    ContexteMetier.Logs.NF525.Audit50_CloturePeriode("Période mensuel {0} NUR {1}".StringFormat(string.Format("{0:yyyyMM}", dtdeb), ContexteMetier.NUR));

                // Reused below to hold whether the previous month's row carries a signature.
                cloture = null;
                // gt and gtmaxr sum signed amounts, gtmaxp sums absolute amounts. Example: two
                // rate groups with sums 100 and -20 and absolute sums 120 and 20 give gt 80,
                // gtmaxp 140, gtmaxr 80.
                decimal gt = 0;
                decimal gtmaxp = 0;
                decimal gtmaxr = 0;
                StringBuilder montantpartva = new StringBuilder();

                //On calcul le montant des parts de TCA
                ContexteMetier.SQLReader($@"SELECT tv.taxe1, sum(tv.pvtttc), sum(abs(tv.pvtttc))
                        FROM detvte as tv 
                        LEFT JOIN ligvte USING(no_ligvte) 
                        LEFT JOIN entvte as e USING(no_entvte)
                        WHERE e.datecreate >= '{StringSQL.FormatSQLDate(dtdeb)}' and e.datecreate < '{StringSQL.FormatSQLDate(dtdeb.AddMonths(1))}' and (no_entvte & 16383) = {ContexteMetier.NUR} GROUP BY tv.taxe1 ORDER BY tv.taxe1", delegate (SQLReaderResult data)
                        {
                            // Appends "rate:amount|" per tax-rate group in rate order; the
                            // trailing pipe is trimmed when stored. With no sales in the month the
                            // string is empty and all totals stay zero.
                            montantpartva.AppendFormat("{0}:{1}|", Signature.FormatNF525DocumentTaxe(data.DataReader.GetDecimal(0)), Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(1)));
                            gt += data.DataReader.GetDecimal(1);
                            gtmaxp += Math.Abs(data.DataReader.GetDecimal(2));
                            gtmaxr += data.DataReader.GetDecimal(1);
                        });

                // This first set is filtered on sale creation date (datecreate) over the half-open
                // month from dtdeb up to dtdeb plus one month.
                listField.Add(new Replication.Field("montantpartaux", montantpartva.ToString().TrimEnd('|')));
                listField.Add(new Replication.Field("gt", gt));
                listField.Add(new Replication.Field("code_grandtotalperiode", ids_report));
                // gtp and gtr are stored as zero here; on the signed path a second pair with the
                // cumulative values is appended later in the list.
                listField.Add(new Replication.Field("gtp", decimal.Zero));
                listField.Add(new Replication.Field("gtr", decimal.Zero));

                // The _dv set repeats the same sums but filters on the sale date (date_vte)
                // instead of the creation date.
                decimal gt_dv = 0;
                decimal gtmaxp_dv = 0;
                decimal gtmaxr_dv = 0;
                StringBuilder montantpartva_dv = new StringBuilder();

                //On calcul le montant des parts de TCA
                ContexteMetier.SQLReader($@"SELECT tv.taxe1, sum(tv.pvtttc), sum(abs(tv.pvtttc))
                        FROM detvte as tv 
                        LEFT JOIN ligvte USING(no_ligvte) 
                        LEFT JOIN entvte as e USING(no_entvte)
                        WHERE e.date_vte >= '{StringSQL.FormatSQLDate(dtdeb)}' and e.date_vte < '{StringSQL.FormatSQLDate(dtdeb.AddMonths(1))}' and (no_entvte & 16383) = {ContexteMetier.NUR} GROUP BY tv.taxe1 ORDER BY tv.taxe1", delegate (SQLReaderResult data)
                   {
                       montantpartva_dv.AppendFormat("{0}:{1}|", Signature.FormatNF525DocumentTaxe(data.DataReader.GetDecimal(0)), Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(1)));
                       gt_dv += data.DataReader.GetDecimal(1);
                       gtmaxp_dv += Math.Abs(data.DataReader.GetDecimal(2));
                       gtmaxr_dv += data.DataReader.GetDecimal(1);
                   });

                // Stored next to the datecreate-based fields under names with the _dv suffix.
                listField.Add(new Replication.Field("montantpartaux_dv", montantpartva_dv.ToString().TrimEnd('|')));
                listField.Add(new Replication.Field("gt_dv", gt_dv));
                listField.Add(new Replication.Field("gtp_dv", decimal.Zero));
                listField.Add(new Replication.Field("gtr_dv", decimal.Zero));

                //Dans le cas d'un signature on met a jours le tope chrono
                if (Signe)
                {
                    // Running totals read back from the previous month's row, whose key is built
                    // from dtdeb minus one month.
                    decimal gtp = 0;
                    decimal gtr = 0;
                    decimal gtp_dv = 0;
                    decimal gtr_dv = 0;
                    // If no previous row exists, cloture stays null and the totals stay zero, so
                    // the first month starts the chain from this month's own sums.
                    ContexteMetier.SQLReader($"SELECT signature is not null, gtp, gtr, gtp_dv, gtr_dv, version FROM grandtotalperiode WHERE code_grandtotalperiode = {string.Format("{0:yyyyMM}{1}", dtdeb.AddMonths(-1), ContexteMetier.NUR)}", delegate (SQLReaderResult data)
                    {
                        cloture = data.DataReader.GetBoolean(0);
                        gtp = data.DataReader.GetDecimal(1);
                        gtr = data.DataReader.GetDecimal(2);
                        gtp_dv = data.DataReader.GetDecimal(3);
                        gtr_dv = data.DataReader.GetDecimal(4);
                        // Rows written below version 8 have their running totals zeroed, with an
                        // audit entry, before this month's sums are added; every row written on
                        // the signed path is stamped with version 8.
                        if (data.DataReader.GetInt32(5) < 8)
                        {
                            //Remise a zero du compteurs de cumul suite au spasage en version 8
                            ContexteMetier.Logs.NF525.Audit270_ModificationParametre("Reset du compteur 'Cumul grand total perpétuel en valeur absolue' des archives 'Grand total période mensuel' suite au passage en version 8 sur le NUR" + ContexteMetier.NUR, "L'ancienne valeur était de  " + gtp, "0");
                            gtp = 0;
                            gtr = 0;
                            gtp_dv = 0;
                            gtr_dv = 0;
                        }
                    });

                    // New running total is previous plus this period: a previous gtp of 1000 with
                    // gtmaxp 140 gives 1140.
                    gtp += gtmaxp;
                    gtr += gtmaxr;

                    gtp_dv += gtmaxp_dv;
                    gtr_dv += gtmaxr_dv;

                    // Continues when there is no previous row or it is signed; an existing
                    // unsigned previous row stops the closing with NONECLOTURPRECEDENT before
                    // anything is sent.
                    if (!cloture.HasValue || cloture.Value == true)
                    {
                        // The cumulative values go through InsArchive.MaxGTP before being stored.
                        listField.Add(new Replication.Field("gtp", Replication.InsArchive.MaxGTP(gtp)));
                        listField.Add(new Replication.Field("gtr", Replication.InsArchive.MaxGTP(gtr)));
                        listField.Add(new Replication.Field("gtp_dv", Replication.InsArchive.MaxGTP(gtp_dv)));
                        listField.Add(new Replication.Field("gtr_dv", Replication.InsArchive.MaxGTP(gtr_dv)));
                    }
                    else
                        return (int)Replication.InsArchive.Return.NONECLOTURPRECEDENT;

                    // Closing time in UTC; Export selects rows by this column.
                    listField.Add(new Replication.Field("heurecloture", StringSQL.FormatSQLDateTime(DateTime.UtcNow)));

                    //Mise a jours de la version du volume
                    listField.Add(new Replication.Field("version", 8));
                }

                //On mets les deux bouts de champs ensemble
                Replication.Instructions instructions = new Replication.Instructions();

                // One instruction carrying every collected field for the grandtotalperiode row.
                instructions.Add(new Replication.InstInsertToUpdateMagic("grandtotalperiode", listField.ToArray()));

                if (Signe)
                {
                    // On the signed path, the row write and its signing are sent as a first batch.
                    // The list is then cleared and refilled with the archive generation and the
                    // update that sets terminer, which go out in the second send below.
                    instructions.Add(new Replication.InsSignerVente("grandtotalperiode", new Replication.MagicField("code_grandtotalperiode", ids_report, Replication.MagicNumber.CreateMagic())));
                    ContexteMetier.SendToReplicateur(instructions);
                    instructions.Clear();
                    instructions.Add(new Replication.InsArchive(dtdeb, ids_report, Replication.InsArchive.TypeGeneneration.Mensuel));
                    instructions.Add(new Replication.InsUpdateConditionMagic("grandtotalperiode", new Replication.Field[] { new Replication.Field("terminer", true) }, $"code_grandtotalperiode = {ids_report}"));
                }

                // Unsigned runs send only the row write, so terminer is never set and a later
                // signed run for the same month is not refused as already closed.
                ContexteMetier.SendToReplicateur(instructions);

                //Mise en place de la date limite si c'est en sécure
                if (Signe)
                    ((ralrifen_Systeme.Parametre.MetierParametre)ContexteMetier.UserParams).SetDateLimite(ContexteMetier, dtdeb.AddMonths(1));

                return (int)Replication.InsArchive.Return.NONE;
            }

            /// <summary>
            /// Closes a twelve-month fiscal year for the NUR. The year is not taken from
            /// DateTraitement but from the stored data: the year after the last finished fiscal
            /// record, or the hard-coded start year when none exists. DateTraitement only decides
            /// whether that year may be closed yet. Return codes and the signed path match the
            /// monthly closing.
            /// </summary>
            public int CalulGrandTotalPeriodeExercice(ContexteReplicateur ContexteMetier, DateTime DateTraitement, bool Signe)
            {
                List<Replication.Field> listField = new List<Replication.Field>();

                //recherche le mois de cloture actif
                int? moiref = null;
                // Takes the year-end month from every company row in quarantine 0: the first row
                // sets it, and any later row with another month forces 12. With no rows moiref
                // stays null and moiref.Value below throws InvalidOperationException.
                ContexteMetier.SQLReader($"SELECT COALESCE(date_exercice, '2019-12-31'::date) FROM societe WHERE quarantaine = 0", delegate (SQLReaderResult data)
                {
                    if (!moiref.HasValue) //premier enregistrement
                        moiref = data.DataReader.GetDateTime(0).Month;
                    else
                    if (moiref.Value != data.DataReader.GetDateTime(0).Month)
                        moiref = 12;//Valeur imposible pour les date d'exercice sinon c'est mort
                });

                //si la cloture de cette exercice est déjà faite c'est bon on fait le suivant
                var idslast = ContexteMetier.SQLReader($"SELECT max(code_grandtotalperiodeexercice) FROM grandtotalperiodeexercice WHERE no_grandtotalperiodeexercice & 16383 = {ContexteMetier.NUR} and terminer is not null and terminer")?.ToString();
                //si l'exercice n'existe pas on se met sur la premier année, sinon sur l'année qui suit la dernière clôturée
                if (idslast == null)
                    idslast = "2019";
                else
                    idslast = (Convert.ToInt32(idslast.Substring(0, 4)) + 1).ToString();

                // Example: last closed 2023 with year end in December gives datef 1 Dec 2024 and
                // dtdeb 1 Jan 2025, the month after the year end of the next year to close.
                var datef = new DateTime(Convert.ToInt32(idslast), moiref.Value, 1);
                // First day of the month after the year-end month; the fiscal year counts as ended
                // only once the current time is past this point.
                var dtdeb = datef.AddMonths(1);
                //On refuse le traitement de la fin de mois tant que l'on est dans la première date
                if (DateTime.Now <= dtdeb)
                    return (int)Replication.InsArchive.Return.NONECLOTURDATEDEFIN;

                //Si on est pas dans la période de clôture c'est mort
                if (DateTraitement < dtdeb || DateTraitement < new DateTime(2019, 1, 1))
                    return (int)Replication.InsArchive.Return.NONECLOTURDATEDEFIN;

                //On remet a jours la valeur de DateTraitement pour etre sur d'avoir la bonne valeur
                DateTraitement = dtdeb.AddMonths(-1);
                // Key built from the year-end month: its six digits followed by the NUR, the same
                // layout as the monthly key, so its first four characters give the year read back
                // above.
                var ids_report = $"{DateTraitement:yyyyMM}{ContexteMetier.NUR}";

                // The logged range spans from eleven months before the year-end month up to that
                // month, the twelve months summed below.
                ContexteMetier.Logs.NF525.Audit330_InitialisationPeriode("Clôture exercice ou annuelle : {0:yyyyMM}-{1:yyyyMM}-{2}".StringFormat(DateTraitement.AddMonths(-11), DateTraitement, ContexteMetier.NUR));

                // Null when no row exists yet; a row present but not finished lets the run
                // continue and rewrite it.
                bool? cloture = null;
                ContexteMetier.SQLReader($"SELECT terminer is not null and terminer FROM grandtotalperiodeexercice WHERE code_grandtotalperiodeexercice = {ids_report}", delegate (SQLReaderResult data)
                {
                    cloture = data.DataReader.GetBoolean(0);
                });

                //Si la cloture de cette période est déjà faite c'est bon
                if (cloture.HasValue && cloture.Value == true)
                    return (int)Replication.InsArchive.Return.NONECLOTED;

                // The fiscal-year audit entry is written only when signing.
                if (Signe)
                    ContexteMetier.Logs.NF525.Audit60_ClotureExercice("Période exercice ou annuelle {0:yyyyMM}-{1:yyyyMM} NUR {2}".StringFormat(DateTraitement.AddMonths(-11), DateTraitement, ContexteMetier.NUR));

                // Reused below for the signature flag of the previous fiscal record.
                cloture = null;

                // Same sums as the monthly closing but over twelve months: from day 1 eleven
                // months before the year-end month up to, but not including, the month after it.
                decimal gt = 0;
                decimal gtmaxp = 0;
                decimal gtmaxr = 0;
                StringBuilder montantpartva = new StringBuilder();

                //On calcul le montant des parts de TCA
                ContexteMetier.SQLReader($@"SELECT tv.taxe1, sum(tv.pvtttc), sum(abs(tv.pvtttc))
                        FROM detvte as tv 
                        LEFT JOIN ligvte USING(no_ligvte) 
                        LEFT JOIN entvte as e USING(no_entvte)
                        WHERE e.datecreate >= '{StringSQL.FormatSQLDate(DateTraitement.AddMonths(-11))}' and e.datecreate < '{StringSQL.FormatSQLDate(DateTraitement.AddMonths(1))}' and (no_entvte & 16383) = {ContexteMetier.NUR} GROUP BY tv.taxe1 ORDER BY tv.taxe1", delegate (SQLReaderResult data)
                {
                    // One "rate:amount|" entry per tax-rate group, ordered by rate.
                    montantpartva.AppendFormat("{0}:{1}|", Signature.FormatNF525DocumentTaxe(data.DataReader.GetDecimal(0)), Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(1)));
                    gt += data.DataReader.GetDecimal(1);
                    gtmaxp += Math.Abs(data.DataReader.GetDecimal(2));
                    gtmaxr += data.DataReader.GetDecimal(1);
                });

                // datecreate-based values, stored first.
                listField.Add(new Replication.Field("montantpartaux", montantpartva.ToString().TrimEnd('|')));
                listField.Add(new Replication.Field("gt", gt));
                listField.Add(new Replication.Field("code_grandtotalperiodeexercice", ids_report));
                listField.Add(new Replication.Field("gtp", decimal.Zero));
                listField.Add(new Replication.Field("gtr", decimal.Zero));

                // Same twelve-month window filtered on date_vte instead of datecreate.
                decimal gt_dv = 0;
                decimal gtmaxp_dv = 0;
                decimal gtmaxr_dv = 0;
                StringBuilder montantpartva_dv = new StringBuilder();

                //On calcul le montant des parts de TCA
                ContexteMetier.SQLReader($@"SELECT tv.taxe1, sum(tv.pvtttc), sum(abs(tv.pvtttc))
                        FROM detvte as tv 
                        LEFT JOIN ligvte USING(no_ligvte) 
                        LEFT JOIN entvte as e USING(no_entvte)
                        WHERE e.date_vte >= '{StringSQL.FormatSQLDate(DateTraitement.AddMonths(-11))}' and e.date_vte < '{StringSQL.FormatSQLDate(DateTraitement.AddMonths(1))}' and (no_entvte & 16383) = {ContexteMetier.NUR} GROUP BY tv.taxe1 ORDER BY tv.taxe1", delegate (SQLReaderResult data)
                {
                    montantpartva_dv.AppendFormat("{0}:{1}|", Signature.FormatNF525DocumentTaxe(data.DataReader.GetDecimal(0)), Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(1)));
                    gt_dv += data.DataReader.GetDecimal(1);
                    gtmaxp_dv += Math.Abs(data.DataReader.GetDecimal(2));
                    gtmaxr_dv += data.DataReader.GetDecimal(1);
                });

                // date_vte-based values with the _dv suffix.
                listField.Add(new Replication.Field("montantpartaux_dv", montantpartva_dv.ToString().TrimEnd('|')));
                listField.Add(new Replication.Field("gt_dv", gt_dv));
                listField.Add(new Replication.Field("gtp_dv", decimal.Zero));
                listField.Add(new Replication.Field("gtr_dv", decimal.Zero));

                if (Signe)
                {
                    // The previous record is the highest fiscal key below the current one for this
                    // NUR, not a fixed offset, so a skipped year still chains to the last existing
                    // record.
                    decimal gtp = 0;
                    decimal gtr = 0;
                    decimal gtp_dv = 0;
                    decimal gtr_dv = 0;
                    //____ MAJ = Récupération des dernière clôtures
                    ContexteMetier.SQLReader($"SELECT signature is not null, gtp, gtr, gtp_dv, gtr_dv, version FROM grandtotalperiodeexercice WHERE code_grandtotalperiodeexercice = (SELECT MAX(code_grandtotalperiodeexercice) FROM grandtotalperiodeexercice WHERE code_grandtotalperiodeexercice < '{DateTraitement:yyyyMM}{ContexteMetier.NUR}' and no_grandtotalperiodeexercice & 16383 = {ContexteMetier.NUR})", delegate (SQLReaderResult data)
                    {
                        // Absent previous record leaves cloture null and totals zero; an unsigned
                        // one makes the check below return NONECLOTURPRECEDENT.
                        cloture = data.DataReader.GetBoolean(0);
                        gtp = data.DataReader.GetDecimal(1);
                        gtr = data.DataReader.GetDecimal(2);
                        gtp_dv = data.DataReader.GetDecimal(3);
                        gtr_dv = data.DataReader.GetDecimal(4);
                        // Rows below version 8 restart the running totals at zero, with an audit
                        // entry.
                        if (data.DataReader.GetInt32(5) < 8)
                        {
                            //Remise a zero du compteurs de cumul suite au spasage en version 8
                            ContexteMetier.Logs.NF525.Audit270_ModificationParametre("Reset du compteur 'Cumul grand total perpétuel en valeur absolue' des archives 'Grand total période exercice' suite au passage en version 8 sur le NUR" + ContexteMetier.NUR, "L'ancienne valeur était de  " + gtp, "0");
                            gtp = 0;
                            gtr = 0;
                            gtp_dv = 0;
                            gtr_dv = 0;
                        }
                    });

                    // Running totals add this year's absolute (gtp) and signed (gtr) sums to the
                    // previous record's values.
                    gtp += gtmaxp;
                    gtr += gtmaxr;

                    gtp_dv += gtmaxp_dv;
                    gtr_dv += gtmaxr_dv;

                    // Proceeds only when the previous fiscal record is missing or signed.
                    if (!cloture.HasValue || cloture.Value == true)
                    {
                        listField.Add(new Replication.Field("gtp", Replication.InsArchive.MaxGTP(gtp)));
                        listField.Add(new Replication.Field("gtr", Replication.InsArchive.MaxGTP(gtr)));
                        listField.Add(new Replication.Field("gtp_dv", Replication.InsArchive.MaxGTP(gtp_dv)));
                        listField.Add(new Replication.Field("gtr_dv", Replication.InsArchive.MaxGTP(gtr_dv)));
                    }
                    else
                        return (int)Replication.InsArchive.Return.NONECLOTURPRECEDENT;

                    // UTC closing time used by Export to select records.
                    listField.Add(new Replication.Field("heurecloture", StringSQL.FormatSQLDateTime(DateTime.UtcNow)));

                    //Mise a jours de la version du volume
                    listField.Add(new Replication.Field("version", 8));
                }

                //On mets les deux bouts de champs ensemble
                Replication.Instructions instructions = new Replication.Instructions();
                // Single write instruction for all collected fiscal fields.
                instructions.Add(new Replication.InstInsertToUpdateMagic("grandtotalperiodeexercice", listField.ToArray()));

                if (Signe)
                {
                    // Signed path: write and sign go in a first batch, then archive generation and
                    // setting terminer go in the second send below.
                    instructions.Add(new Replication.InsSignerVente("grandtotalperiodeexercice", new Replication.MagicField("code_grandtotalperiodeexercice", ids_report, Replication.MagicNumber.CreateMagic())));

                    ContexteMetier.SendToReplicateur(instructions);
                    instructions.Clear();

                    // The archive is generated with the year-end month as its date and
                    // TypeGeneneration.Exercice.
                    instructions.Add(new Replication.InsArchive(DateTraitement, ids_report, Replication.InsArchive.TypeGeneneration.Exercice));
                    instructions.Add(new Replication.InsUpdateConditionMagic("grandtotalperiodeexercice", new Replication.Field[] { new Replication.Field("terminer", true) }, $"code_grandtotalperiodeexercice = {ids_report}"));
                }

                // Unsigned runs send only the row write and leave terminer unset.
                ContexteMetier.SendToReplicateur(instructions);
                //Mise en place de la date limite si c'est en sécure
                if (Signe)
                    ((ralrifen_Systeme.Parametre.MetierParametre)ContexteMetier.UserParams).SetDateLimite(ContexteMetier, DateTraitement.AddMonths(1));

                // Success code, returned once the instruction batches have been sent.
                return (int)Replication.InsArchive.Return.NONE;
            }
        }

        /// <summary>
        /// Runs the monthly closing on a new GenerationArchive instance and passes its return code
        /// through.
        /// </summary>
        public static int CalulGrandTotalPeriode(ContexteReplicateur ContexteMetier, DateTime DateTraitement, bool Signe)
        {
            return new GenerationArchive().CalulGrandTotalPeriode(ContexteMetier, DateTraitement, Signe);
        }

        /// <summary>
        /// Runs the fiscal-year closing on a new GenerationArchive instance and passes its return
        /// code through.
        /// </summary>
        public static int CalulGrandTotalPeriodeExercice(ContexteReplicateur ContexteMetier, DateTime DateTraitement, bool Signe)
        {
            return new GenerationArchive().CalulGrandTotalPeriodeExercice(ContexteMetier, DateTraitement, Signe);
        }

        /// <summary>
        /// Verification de l'année de grnad total de période mensuel
        /// </summary>
        /// <param name="NameFile"></param>
        public static bool VerificationGrandTotalPeriode(string NameFile)
        {
            // Delegates the check of the named file to Replication.InsArchive and returns its
            // result.
            return Replication.InsArchive.VerificationGrandTotalPeriode(NameFile);
        }

        /// <summary>
        /// Verification de l'année des grands totaux de période exercice
        /// </summary>
        /// <param name="NameFile"></param>
        /// <returns></returns>
        public static bool VerificationGrandTotalPeriodeExercice(string NameFile)
        {
            // Delegates the check of the named file to Replication.InsArchive and returns its
            // result.
            return Replication.InsArchive.VerificationGrandTotalPeriodeExercice(NameFile);
        }

        /// <summary>
        /// Catches up every missing monthly closing, and any due fiscal closing, up to the current
        /// month, signing each. Failures are reported through OutArgs.IsError and log warnings
        /// instead of exceptions; a null OutArgs is replaced so the flag can always be set.
        /// </summary>
        public static void ArchivageAuto(ContexteReplicateur ctx, ralrifen_Systeme.Utilitaire.CronTache.CronTacheRunOutArgs OutArgs = null)
        {
            if (OutArgs == null)
                OutArgs = new ralrifen_Systeme.Utilitaire.CronTache.CronTacheRunOutArgs();
            // Midnight on day 1 of the current month: day 15 gives AddDays(-14).Date.
            var debut_mois = DateTime.Now.AddDays(-DateTime.Now.Day + 1).Date;
            using (ctx.UseLog("Archivages", true, true))
            {
                ctx.Logs.Info("Début du traitement");

                // Latest monthly key whose part after the six month digits equals the NUR; SQL
                // substring from position 7 skips those six digits.
                var last_archive = ctx.SQLReader($"SELECT upper(MAX(code_grandtotalperiode)) FROM grandtotalperiode WHERE (terminer is not null or not terminer) and substring(upper(code_grandtotalperiode), 7) = '{ctx.NUR}' ")?.ToString();
                DateTime? date_traitement = null;
                if (last_archive == null)
                {
                    // With no monthly record yet, starts from the earliest creation date of an
                    // opened sale; with none of those either, nothing is done.
                    date_traitement = (DateTime?)ctx.SQLReader($"SELECT MIN(datecreate) FROM entvte WHERE ouverture is not null and no_entvte & 16383 = {ctx.NUR}");
                    if (!date_traitement.HasValue)
                    {
                        ctx.Logs.Warning("Il n'y a rien à faire".Translate());
                        return;
                    }
                }
                else
                {
                    // Reads year and month back from the key's first six characters and starts at
                    // the following month.
                    date_traitement = new DateTime(Convert.ToInt32(last_archive.Substring(0, 4)), Convert.ToInt32(last_archive.Substring(4, 2)), 1);
                    date_traitement = date_traitement.Value.AddMonths(1);
                }

                // Only logs; the loop below simply does not run in that case.
                if (date_traitement >= debut_mois)
                    ctx.Logs.Info("Aucune donnée à archiver au {0:yyyyMM}", date_traitement.Value);

                // Runs for each month before the current one. The monthly closing still refuses
                // any month whose following month is not over, so the previous month is skipped
                // with NONECLOTURDATEDEFIN until the next month begins.
                while (date_traitement < debut_mois)
                {
                    ctx.Logs.Info("Traitement du {0:yyyyMM}", date_traitement.Value);
                    // Each month is closed and signed in turn; a failure sets IsError but the loop
                    // still goes on to the next month.
                    switch (MetierGrandTotalPeriode.CalulGrandTotalPeriode(ctx, date_traitement.Value, true))
                    {
                        case (int)Replication.InsArchive.Return.ERROR:
                            ctx.Logs.Warning("3 : Il n'est pas possible de clôturer le mois de : {0:yyyyMM}".StringFormat(date_traitement.Value));
                            OutArgs.IsError = true;
                            break;
                        case (int)Replication.InsArchive.Return.NONECLOTED:
                            ctx.Logs.Warning("10 : le mois est déjà clôturé".Translate());
                            OutArgs.IsError = true;
                            break;
                        case (int)Replication.InsArchive.Return.NONECLOTURPRECEDENT:
                            ctx.Logs.Warning("11 : le mois précédent n'est pas clôturé".Translate());
                            OutArgs.IsError = true;
                            break;
                        // Too early is an expected state, handled silently.
                        case (int)Replication.InsArchive.Return.NONECLOTURDATEDEFIN:
                            break;
                    }

                    // Called every iteration with the month being processed; it works out the
                    // fiscal year to close on its own and returns NONECLOTURDATEDEFIN until that
                    // year is over.
                    switch (MetierGrandTotalPeriode.CalulGrandTotalPeriodeExercice(ctx, date_traitement.Value, true))
                    {
                        // Unlike the monthly ERROR case, this branch logs without setting IsError.
                        case (int)Replication.InsArchive.Return.ERROR:
                            ctx.Logs.Warning("3 : Il n'est pas possible de clôturer l'exercice en : {0:yyyyMM}".StringFormat(date_traitement.Value));
                            break;
                        case (int)Replication.InsArchive.Return.NONECLOTED:
                            ctx.Logs.Warning("10 : l'exercice est déjà clôturé".Translate());
                            OutArgs.IsError = true;
                            break;
                        case (int)Replication.InsArchive.Return.NONECLOTURPRECEDENT:
                            ctx.Logs.Warning("11 : l'exercice précédent n'est pas clôturé".Translate());
                            OutArgs.IsError = true;
                            break;
                        case (int)Replication.InsArchive.Return.NONECLOTURDATEDEFIN:
                            break;
                    }

                    // Moves to day 1 of the next month.
                    date_traitement = date_traitement?.AddMonths(1);
                };
                ctx.Logs.Info("Fin du traitement");
            }
        }

        /// <summary>
        /// Writes one line per grand-total record of the given NUR closed from datedeb up to the
        /// end of datefin, table by table: ticket totals, then daily, monthly and fiscal totals.
        /// The file is overwritten in UTF-8 and closed in the finally block even if a query throws.
        /// </summary>
        public static void Export(ContexteMetier contexteMetier, string FileName, int nur, DateTime datedeb, DateTime datefin)
        {
            StreamWriter sw = new StreamWriter(FileName, false, Encoding.UTF8);
            try
            {
                // One day is added so the half-open range below covers the whole of datefin.
                datefin = datefin.AddDays(1);
                // Column order read is id, reference, tax breakdown, gt, gtr, gtp, closing time
                // and signature; the position counter i starts at -1 and is pre-incremented for
                // each read.
                contexteMetier.SQLReader($"SELECT no_grandticket, no_ligvte, montantpartaux, gt, gtr, gtp, heurecloture, signature FROM grandticket WHERE no_grandticket & 16383 = {nur} and heurecloture >= '{StringSQL.FormatSQLDate(datedeb)}' and heurecloture < '{StringSQL.FormatSQLDate(datefin)}' ORDER BY no_grandticket", delegate (SQLReaderResult data)
                {
                    int i = -1;
                    var line = new StringBuilder();
                    // Ticket lines show the formatted internal number, a type label, then the
                    // formatted sale line number as reference.
                    line.Append(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++i))); line.Append("\t");
                    line.Append("grandticket"); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentNoInterne(data.DataReader.GetInt64(++i))); line.Append("\t");
                    line.Append(data.DataReader.GetString(++i)); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                    // Any commas already in the first eight fields become semicolons before the
                    // signature is appended, then tabs become commas, so commas in the field
                    // values cannot be confused with separators.
                    line.Append(Signature.FormatNF525DocumentGDH(data.DataReader.GetDateTime(++i))); line.Append("\t"); line.Replace(',', ';');
                    line.Append(data.DataReader.GetString(++i)); line.Replace('\t', ',');
                    sw.WriteLine(line.ToString());
                });

                // Daily totals: the key appears twice, the second time cut to its first eight
                // characters as reference.
                contexteMetier.SQLReader($"SELECT code_grandtotal, code_grandtotal, montantpartaux, gt, gtr, gtp, heurecloture, signature FROM grandtotal WHERE no_grandtotal & 16383 = {nur} and heurecloture >= '{StringSQL.FormatSQLDate(datedeb)}' and heurecloture < '{StringSQL.FormatSQLDate(datefin)}' ORDER BY code_grandtotal", delegate (SQLReaderResult data)
                {
                    int i = -1;
                    var line = new StringBuilder();
                    line.Append(data.DataReader.GetString(++i)); line.Append("\t");
                    line.Append("periodejournalière"); line.Append("\t");
                    // Substring(0, 8) throws if the key is shorter than eight characters.
                    line.Append(data.DataReader.GetString(++i).Substring(0, 8)); line.Append("\t");
                    line.Append(data.DataReader.GetString(++i)); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentGDH(data.DataReader.GetDateTime(++i))); line.Append("\t"); line.Replace(',', ';');
                    line.Append(data.DataReader.GetString(++i)); line.Replace('\t', ',');
                    sw.WriteLine(line.ToString());
                });

                // Monthly totals: the reference is the first six characters of the key, the month
                // digits.
                contexteMetier.SQLReader($"SELECT code_grandtotalperiode, code_grandtotalperiode, montantpartaux, gt, gtr, gtp, heurecloture, signature FROM grandtotalperiode WHERE no_grandtotalperiode & 16383 = {nur} and heurecloture >= '{StringSQL.FormatSQLDate(datedeb)}' and heurecloture < '{StringSQL.FormatSQLDate(datefin)}' ORDER BY code_grandtotalperiode", delegate (SQLReaderResult data)
                 {
                     int i = -1;
                     var line = new StringBuilder();
                     line.Append(data.DataReader.GetString(++i)); line.Append("\t");
                     line.Append("periodemensuel"); line.Append("\t");
                     line.Append(data.DataReader.GetString(++i).Substring(0, 6)); line.Append("\t");
                     line.Append(data.DataReader.GetString(++i)); line.Append("\t");
                     line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                     line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                     line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                     line.Append(Signature.FormatNF525DocumentGDH(data.DataReader.GetDateTime(++i))); line.Append("\t"); line.Replace(',', ';');
                     line.Append(data.DataReader.GetString(++i)); line.Replace('\t', ',');
                     sw.WriteLine(line.ToString());
                 });

                // Fiscal totals: the reference is the first four characters of the key, the year.
                contexteMetier.SQLReader($"SELECT code_grandtotalperiodeexercice, code_grandtotalperiodeexercice, montantpartaux, gt, gtr, gtp, heurecloture, signature FROM grandtotalperiodeexercice WHERE no_grandtotalperiodeexercice & 16383 = {nur} and heurecloture >= '{StringSQL.FormatSQLDate(datedeb)}' and heurecloture < '{StringSQL.FormatSQLDate(datefin)}' ORDER BY code_grandtotalperiodeexercice", delegate (SQLReaderResult data)
                {
                    int i = -1;
                    var line = new StringBuilder();
                    line.Append(data.DataReader.GetString(++i)); line.Append("\t");
                    line.Append("periodeexercice"); line.Append("\t");
                    line.Append(data.DataReader.GetString(++i).Substring(0, 4)); line.Append("\t");
                    line.Append(data.DataReader.GetString(++i)); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(++i))); line.Append("\t");
                    line.Append(Signature.FormatNF525DocumentGDH(data.DataReader.GetDateTime(++i))); line.Append("\t"); line.Replace(',', ';');
                    line.Append(data.DataReader.GetString(++i)); line.Replace('\t', ',');
                    sw.WriteLine(line.ToString());
                });
            }
            finally
            {
                // Closing the writer flushes and releases the file in every case.
                sw.Close();
            }
        }
    }
}
