/*
 * Business objects over TClassTable rows: a CMetier builds its root rows through NewClass when
 * Initialise runs, checks them through ListCheckData, and saves them with their child rows through
 * Sauvegarde. TRefTable names a table and raises EvConstruction for each new root row after its
 * defaults are filled, so handlers can set further fields.
 */
using System;
using System.Collections.Generic;
using RepGestionBase;
using RepGestionSQL;

namespace RepMetier
{
    public class ContexteCMetier
    {
        /// <summary>
        /// The context that every row of one business object queries through.
        /// </summary>
        public readonly ContexteMetier ContexteMetier;
        public ContexteCMetier(ContexteMetier contexteMetier) { ContexteMetier = contexteMetier; }
    }

    public class EventArgsConstruction : EventArgs
    {
        public readonly TClassTable Table;
        public EventArgsConstruction(TClassTable table) { Table = table; }
    }

    /// <summary>A table, and what a new row of it gets when it is built.</summary>
    public class TRefTable
    {
        public readonly string Nom;
        public event EventHandler<EventArgsConstruction> EvConstruction;

        public TRefTable(string nom) { Nom = nom; }

        internal void Construction(TClassTable table)
        {
            // Raised after the base constructor has filled the column defaults, so values a
            // handler sets override them.
            EvConstruction?.Invoke(this, new EventArgsConstruction(table));
        }
    }

    /// <summary>A root row of a business object: a new row of its table until it is read or saved.</summary>
    public class TClassTables : TClassTable
    {
        /// <summary>
        /// Always built as a new row in Creation state, with defaults read from the database,
        /// before EvConstruction is raised.
        /// </summary>
        public TClassTables(TClassTable Parent, TRefTable RefTable, ContexteCMetier ContexteCMetier) : base(RefTable.Nom, Parent, ContexteCMetier, true)
        {
            RefTable.Construction(this);
        }
    }

    public class ChampWhere
    {
        public readonly string Table;
        public readonly string Where;
        public ChampWhere(string table, string where, string jointure, string ordre) { Table = table; Where = where; }
    }

    public abstract class MetierData
    {
    }

    /// <summary>
    /// A business object over its root rows (NewClass); Sauvegarde writes them and their child rows
    /// in one transaction.
    /// </summary>
    public abstract class CMetier
    {
        /// <summary>
        /// Set by Initialise, which must run before IsCreation, Sauvegarde or
        /// GetPrincipalMagicField; the first root is the principal row.
        /// </summary>
        private TClassTable[] _Racines;
        protected ContexteMetier _ContexteMetier;
        public ralrifen_Systeme.Parametre.MetierParametre _ParamsValues;

        protected void Initialise(ContexteMetier ContexteMetier)
        {
            _ContexteMetier = ContexteMetier;
            _ParamsValues = ContexteMetier.UserParams;
            _Racines = NewClass(null, new ContexteCMetier(ContexteMetier));
        }

        protected abstract TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier);

        public abstract List<int> ListCheckData(ContexteMetier ContexteMetier);

        public bool CheckData(ContexteMetier ContexteMetier, out List<int> codes)
        {
            codes = ListCheckData(ContexteMetier);
            // Valid when ListCheckData reports no code; the codes are returned either way.
            return codes.Count == 0;
        }

        public bool IsCreation()
        {
            // True until the first root has been read or written.
            return !_Racines[0].IsPrimaryKey;
        }

        public virtual void Sauvegarde(ContexteMetier ContexteMetier)
        {
            // Joins any transaction the caller has already opened; in that case only the caller's
            // final Commit writes, and a failure here also rolls back the caller's work.
            ContexteMetier.Transaction();
            try
            {
                foreach (var racine in _Racines)
                    racine.Ecrire(ContexteMetier);
                ContexteMetier.Commit();
            }
            catch
            {
                ContexteMetier.RollBack();
                throw;
            }
        }

        public RepGestionBase.Replication.MagicField GetPrincipalMagicField(string champ)
        {
            // Pairs the principal row's current field value with its MagicNumber, which stays the
            // same for that row.
            return new RepGestionBase.Replication.MagicField(champ, _Racines[0][champ], _Racines[0].MagicNumber);
        }
    }
}
