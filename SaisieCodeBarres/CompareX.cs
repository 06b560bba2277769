/*
 * Compares expected quantities per model and size against quantities scanned as barcodes. The load
 * methods fill a dictionary keyed by no_critmod: LoadBonsCde reads open order lines plus linked
 * movements, and LoadBonsMvt reads open movement lines. _Read turns each row into per-size counts.
 * The AddCodeBarre methods then add scanned quantities, loading an unexpected model on demand and
 * counting unresolved codes apart. A bulk load should come first, since it replaces the dictionary
 * and resets the unknown count, discarding earlier scans; GetList exposes the result.
 */
using System;
using System.Collections.Generic;
using System.Text;

using RepCommon;
using RepGestionSQL;
using RepGestionBase;

namespace SaisieCodeBarres
{
    /// <summary>
    /// Scans accumulate in _DicComparaisons across calls until LoadBonsCde or LoadBonsMvt swaps in
    /// a new dictionary.
    /// </summary>
    public class CompareX
    {
        #region Classes
        /// <summary>
        /// Descriptive fields come from the last row read for this no_critmod; counts are kept per
        /// size.
        /// </summary>
        public class Comparaison
        {
            public string CodeModele;
            public string Niveau1;
            public string Niveau2;
            public string Niveau3;
            public string Niveau4;
            /// <summary>
            /// Always two entries: cl.t_coderef first, then cl.libelle.
            /// </summary>
            public string[] RFS;
            public string Marque;

            /// <summary>
            /// Keyed by the size's ordre, so sizes are matched by order number, not by
            /// no_libtaille.
            /// </summary>
            public Dictionary<int, TailleDiff> TailleDiffs = new Dictionary<int, TailleDiff>();

            /// <summary>
            /// Returns true as soon as one size differs in either the main pair or the Autre pair;
            /// an empty dictionary gives false. Example: Attendu 3, Saisie 3, AttenduAutre 2,
            /// SaisieAutre 1 gives true.
            /// </summary>
            public bool IsErreur()
            {
                foreach (TailleDiff d in TailleDiffs.Values)
                {
                    if (d.Attendu != d.Saisie || d.AttenduAutre != d.SaisieAutre)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// True only when every size has zero main quantities and a nonzero Autre quantity;
            /// with no sizes at all the loop never runs and the result is true.
            /// </summary>
            public bool IsAutre()
            {
                foreach (TailleDiff d in TailleDiffs.Values)
                {
                    if ((d.AttenduAutre == 0 && d.SaisieAutre == 0) || (d.Attendu != 0 || d.Saisie != 0))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Unlike IsAutre, a single size with only Autre quantities is enough to return true.
            /// </summary>
            public bool IsAutrePossible()
            {
                foreach (TailleDiff d in TailleDiffs.Values)
                {
                    if ((d.AttenduAutre != 0 || d.SaisieAutre != 0) && (d.Attendu == 0 && d.Saisie == 0))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Attendu comes from lines still open, Saisie from scans; the Autre pair is filled only by
        /// the second LoadBonsCde query.
        /// </summary>
        public class TailleDiff
        {
            public int Attendu;
            public int Saisie;
            public int AttenduAutre;
            public int SaisieAutre;
            public long No_LibTaille;
            public int Order;
            public string Libelle;

            public bool IsAutre()
            {
                return AttenduAutre != 0 || SaisieAutre != 0;
            }

            /// <summary>
            /// With autre the two expected counts are summed: Attendu 4 and AttenduAutre 2 give 6,
            /// otherwise 4.
            /// </summary>
            public int GetAttendu(bool autre)
            {
                if (autre)
                    return Attendu + AttenduAutre;
                else
                    return Attendu;
            }

            /// <summary>
            /// Same sum for scanned counts: Saisie 1 and SaisieAutre 2 give 3 with autre.
            /// </summary>
            public int GetSaisie(bool autre)
            {
                if (autre)
                    return Saisie + SaisieAutre;
                else
                    return Saisie;
            }
        }
        #endregion

        #region Var - Properties
        /// <summary>
        /// Replaced wholesale by LoadBonsCde and LoadBonsMvt; LoadBonsModele and the Add methods
        /// extend it in place.
        /// </summary>
        private Dictionary<long, Comparaison> _DicComparaisons = new Dictionary<long, Comparaison>();
        /// <summary>
        /// Sum of qte for scans whose code gave no model or a size order of 0; reset only by the
        /// two bulk loads.
        /// </summary>
        private int _CptBARInconnus;

        public int CptBARInconnus
        {
            get { return _CptBARInconnus; }
        }
        /// <summary>
        /// _Read reads these twelve columns by position, followed by the quantity columns each
        /// caller appends, so their order here must match _Read.
        /// </summary>
        private const string champs = "c.no_critmod, m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, ma.nom, cl.t_coderef, cl.libelle, lt.no_libtaille, lt.ordre, lt.libelle ";
        /// <summary>
        /// Joining article then libtaille gives one row per article, so each row carries one size;
        /// callers append their own joins and WHERE after the trailing space.
        /// </summary>
        private const string tables = "modele as m " +
          "LEFT JOIN critmod as c USING(no_modele) " +
          "LEFT JOIN niveau1 as n1 USING(no_niveau1) " +
          "LEFT JOIN niveau2 as n2 USING(no_niveau2) " +
          "LEFT JOIN niveau3 as n3 USING(no_niveau3) " +
          "LEFT JOIN niveau4 as n4 USING(no_niveau4) " +
          "LEFT JOIN marque as ma USING(no_marque) " +
          "LEFT JOIN classification as cl USING(no_classification) " +
          "LEFT JOIN article as a USING(no_critmod) " +
          "LEFT JOIN libtaille as lt USING(no_libtaille) ";
        #endregion

        #region Methodes
        /// <summary>
        /// Builds a local dictionary from two queries. The first adds to Attendu what remains per
        /// order line (ordered minus delivered minus cancelled), keeping only positive rows. The
        /// second, read with autre, takes movements tied to these orders or to any order sharing a
        /// non-empty tag. It adds qt_lcde + qt_reliquat to AttenduAutre and qt_liv to SaisieAutre.
        /// </summary>
        public void LoadBonsCde(ContexteMetier ContexteMetier, List<long> No_Entcdes)
        {
            Dictionary<long, Comparaison> dic = new Dictionary<long, Comparaison>();
            ContexteMetier.SQLReader("SELECT " + champs +
                ", d.qt_cde - d.qt_liv- d.qt_ann " +
                "FROM " + tables +
                string.Format("LEFT JOIN detcde as d USING(no_article) LEFT JOIN ligcde USING(no_ligcde) WHERE no_entcde IN({0}) and d.qt_cde - d.qt_liv- d.qt_ann > 0", StringSQL.GenerationIN(No_Entcdes)),
                (data) =>
                {
                    _Read(dic, data);                    
                });

            ContexteMetier.SQLReader("SELECT " + champs +
                ", d.qt_lcde + d.qt_reliquat, d.qt_liv " +
                "FROM " + tables +
                string.Format("LEFT JOIN detmvt as d USING(no_article) LEFT JOIN detcde USING(no_detcde) LEFT JOIN ligmvt USING(no_ligmvt) LEFT JOIN entmvt USING(no_entmvt) LEFT JOIN entcde as e USING(no_entcde) WHERE e.tag IN(SELECT tag FROM entcde WHERE tag != '' and tag is not null and no_entcde IN({0})) or no_entcde IN({0})", StringSQL.GenerationIN(No_Entcdes)),
                (data) =>
                {
                    _Read(dic, data, true);
                });

            // Assigned only after both queries have filled dic, which drops every scan added
            // before.
            _DicComparaisons = dic;
            _CptBARInconnus = 0;
        }

        /// <summary>
        /// Reads one model restricted to one size, with a constant 0 as quantity, so _Read creates
        /// the size entry with Attendu unchanged. The result is written straight into
        /// _DicComparaisons.
        /// </summary>
        public void LoadBonsModele(ContexteMetier ContexteMetier, long no_critmod, long no_libtaille)
        {
            ContexteMetier.SQLReader("SELECT " + champs +
                ", 0 " +
                "FROM " + tables +
                string.Format(" WHERE no_critmod = {0} and a.no_libtaille = {1} ", no_critmod, no_libtaille),
                (data) =>
                {
                    _Read(_DicComparaisons, data);
                });
            // A model with no article of that size holds no order line: it is counted with nothing expected.
            if (!_DicComparaisons.ContainsKey(no_critmod))
                _DicComparaisons.Add(no_critmod, new Comparaison());
        }

        /// <summary>
        /// Like the first LoadBonsCde query, but on mvtdet lines of the given movements: remaining
        /// = qt_cde - qt_mvtcde - qt_a, positive rows only, no Autre part.
        /// </summary>
        public void LoadBonsMvt(ContexteMetier ContexteMetier, List<long> No_MvtMagasins)
        {
            Dictionary<long, Comparaison> dic = new Dictionary<long, Comparaison>();

            ContexteMetier.SQLReader("SELECT " + champs +
                ", d.qt_cde - d.qt_mvtcde - d.qt_a " +
                "FROM " + tables +
                string.Format("LEFT JOIN mvtdet as d USING(no_article) LEFT JOIN mvtlig USING(no_mvtlig) WHERE no_mvtmagasin IN({0}) and d.qt_cde - d.qt_mvtcde - d.qt_a > 0", StringSQL.GenerationIN(No_MvtMagasins)),
                (data) =>
                {
                    _Read(dic, data);
                });

            _DicComparaisons = dic;
            _CptBARInconnus = 0;
        }

        /// <summary>
        /// Positions: 0 no_critmod, 1 to 6 code, levels and brand, 7 and 8 RFS, 9 no_libtaille, 10
        /// ordre, 11 libelle, then quantities. Rows for the same model and ordre add up: two open
        /// lines of 5 and 2 for ordre 3 give Attendu 7.
        /// </summary>
        private void _Read(Dictionary<long, Comparaison> Comparaisons, SQLReaderResult data, bool autre = false)
        {
            int i = 0;
            long no_critmod = data.DataReader.GetInt64(i++);
            if (!Comparaisons.ContainsKey(no_critmod))
                Comparaisons.Add(no_critmod, new Comparaison());

            // Descriptive fields are overwritten on every row, so the last row read wins.
            Comparaison comp = Comparaisons[no_critmod];
            comp.CodeModele = data.DataReader.GetString(i++);
            comp.Niveau1 = data.DataReader.GetString(i++);
            comp.Niveau2 = data.DataReader.GetString(i++);
            comp.Niveau3 = data.DataReader.GetString(i++);
            comp.Niveau4 = data.DataReader.GetString(i++);
            comp.Marque = data.DataReader.GetString(i++);
            comp.RFS = new string[] { data.DataReader.GetString(i++), data.DataReader.GetString(i++) };

            long no_LibTaille = data.DataReader.GetInt64(i++);
            int ordre = data.DataReader.GetInt32(i++);
            if (!comp.TailleDiffs.ContainsKey(ordre))
                comp.TailleDiffs.Add(ordre, new TailleDiff());
            TailleDiff diff = comp.TailleDiffs[ordre];
            diff.Libelle = data.DataReader.GetString(i++);
            // With autre two quantity columns are read, otherwise one; the caller's SELECT must
            // append exactly that many.
            if (autre)
            {
                diff.AttenduAutre += data.DataReader.GetInt32(i++); // commande, entMvt
                diff.SaisieAutre += data.DataReader.GetInt32(i++); // mvt
            }
            else
                diff.Attendu += data.DataReader.GetInt32(i++); // commande, entMvt
            // Reset on every row, so a later row with another no_libtaille on the same ordre
            // overwrites the earlier one.
            diff.Order = ordre;
            diff.No_LibTaille = no_LibTaille;
        }

        /// <summary>
        /// The code is trimmed of spaces and leading zeros and its quotes doubled before lookup, so
        /// " 00123 " is searched as "123". If several rows match, the values of the last one are
        /// kept.
        /// </summary>
        public void AddCodeBarre(ContexteMetier ContexteMetier, string code, int qte)
        {
            long no_critmod = 0;
            int order = 0;
            long no_libtaille = 0;
            string libelle = "";
            ContexteMetier.SQLReader(string.Format("SELECT cc.no_critmod, ordre, cc.no_libtaille, libtaille.libelle FROM code LEFT JOIN critcode as cc  USING(no_code) LEFT JOIN libtaille USING(no_libtaille) WHERE code = '{0}' ", code.Trim().TrimStart(new Char[] { '0' }).Replace("'", "''")), (data) =>
            {
                int i = 0;
                no_critmod = data.DataReader.GetInt64(i++);
                order = data.DataReader.GetInt32(i++);
                no_libtaille = data.DataReader.GetInt64(i++);
                libelle = data.DataReader.GetString(i++);
            });

            // No row leaves no_critmod and order at 0, so the quantity goes to the unknown count.
            if (no_critmod != 0 && order != 0)
            {
                // For a model not expected, LoadBonsModele fills its descriptive fields and
                // guarantees the key exists, so the indexing below cannot miss.
                if (!_DicComparaisons.ContainsKey(no_critmod))
                {
                    LoadBonsModele(ContexteMetier, no_critmod, no_libtaille);
                }
                // A size first seen here gets Attendu 0 with Saisie qte, so IsErreur reports the
                // model.
                if (_DicComparaisons[no_critmod].TailleDiffs.ContainsKey(order))
                    _DicComparaisons[no_critmod].TailleDiffs[order].Saisie += qte;
                else
                {
                    _DicComparaisons[no_critmod].TailleDiffs.Add(order, new TailleDiff());
                    _DicComparaisons[no_critmod].TailleDiffs[order].Saisie = qte;
                    _DicComparaisons[no_critmod].TailleDiffs[order].No_LibTaille = no_libtaille;
                    _DicComparaisons[no_critmod].TailleDiffs[order].Order = order;
                    _DicComparaisons[no_critmod].TailleDiffs[order].Libelle = libelle;
                }
            }
            else
            {
                _CptBARInconnus += qte;
            }
        }

        /// <summary>
        /// Applies every non-quarantined reccode line of reception no_entrecbar, with qte_d as
        /// quantity, by the same rules as AddCodeBarre. The query runs inside the using block of
        /// GetNewConnexion.
        /// </summary>
        public void AddCodeBarresCde(ContexteMetier ContexteMetier, long no_entrecbar)
        {
            using (ContexteMetier.GetNewConnexion())
            {
                ContexteMetier.SQLReader(string.Format("SELECT cc.no_critmod, ordre, cc.no_libtaille, libtaille.libelle, qte_d  FROM  reccode as dc LEFT JOIN code USING(code) LEFT JOIN critcode as cc  USING(no_code) LEFT JOIN libtaille USING(no_libtaille)  LEFT JOIN entrecbar USING(no_entrecbar) WHERE no_entrecbar = {0} and dc.quarantaine = 0", no_entrecbar), (data) =>
                {
                    int i = 0;
                    long no_critmod = data.DataReader.GetInt64(i++);
                    int order = data.DataReader.GetInt32(i++);

                    long no_libtaille = data.DataReader.GetInt64(i++);
                    string libelle = data.DataReader.GetString(i++);

                    int qte = data.DataReader.GetInt32(i++);

                    if (no_critmod != 0 && order != 0)
                    {
                        if (!_DicComparaisons.ContainsKey(no_critmod))
                        {
                            LoadBonsModele(ContexteMetier, no_critmod, no_libtaille);
                        }
                        if (_DicComparaisons[no_critmod].TailleDiffs.ContainsKey(order))
                            _DicComparaisons[no_critmod].TailleDiffs[order].Saisie += qte;
                        else
                        {
                            _DicComparaisons[no_critmod].TailleDiffs.Add(order, new TailleDiff());
                            _DicComparaisons[no_critmod].TailleDiffs[order].Saisie = qte;
                            _DicComparaisons[no_critmod].TailleDiffs[order].No_LibTaille = no_libtaille;
                            _DicComparaisons[no_critmod].TailleDiffs[order].Order = order;
                            _DicComparaisons[no_critmod].TailleDiffs[order].Libelle = libelle;
                        }
                    }
                    else
                    {
                        _CptBARInconnus += qte;
                    }
                });
            }
        }

        /// <summary>
        /// Same as AddCodeBarresCde, reading the non-quarantined tracode lines of no_enttrabar.
        /// </summary>
        public void AddCodeBarresTra(ContexteMetier ContexteMetier, long no_enttrabar)
        {
            using (ContexteMetier.GetNewConnexion())
            {
                ContexteMetier.SQLReader(string.Format("SELECT cc.no_critmod, ordre, cc.no_libtaille, libtaille.libelle, qte_d  FROM  tracode as dc LEFT JOIN code USING(code) LEFT JOIN critcode as cc  USING(no_code) LEFT JOIN libtaille USING(no_libtaille) LEFT JOIN enttrabar USING(no_enttrabar)  WHERE no_enttrabar = {0} and dc.quarantaine = 0", no_enttrabar), (data) =>
                {
                    int i = 0;
                    long no_critmod = data.DataReader.GetInt64(i++);
                    int order = data.DataReader.GetInt32(i++);

                    long no_libtaille = data.DataReader.GetInt64(i++);
                    string libelle = data.DataReader.GetString(i++);

                    int qte = data.DataReader.GetInt32(i++);

                    if (no_critmod != 0 && order != 0)
                    {
                        if (!_DicComparaisons.ContainsKey(no_critmod))
                        {
                            LoadBonsModele(ContexteMetier, no_critmod, no_libtaille);
                        }
                        if (_DicComparaisons[no_critmod].TailleDiffs.ContainsKey(order))
                            _DicComparaisons[no_critmod].TailleDiffs[order].Saisie += qte;
                        else
                        {
                            _DicComparaisons[no_critmod].TailleDiffs.Add(order, new TailleDiff());
                            _DicComparaisons[no_critmod].TailleDiffs[order].Saisie = qte;
                            _DicComparaisons[no_critmod].TailleDiffs[order].No_LibTaille = no_libtaille;
                            _DicComparaisons[no_critmod].TailleDiffs[order].Order = order;
                            _DicComparaisons[no_critmod].TailleDiffs[order].Libelle = libelle;
                        }
                    }
                    else
                    {
                        _CptBARInconnus += qte;
                    }
                });
            }
        }

        /// <summary>
        /// A new list on each call, but it holds the same Comparaison objects, so later Add calls
        /// change what a caller already has.
        /// </summary>
        public List<Comparaison> GetList()
        {
            List<Comparaison> l = new List<Comparaison>();
            l.AddRange(_DicComparaisons.Values);
            return l;
        }
        #endregion
    }
}
