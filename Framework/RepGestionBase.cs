/*
 * Maps PostgreSQL rows to TClassTable objects that read themselves, track whether they are new,
 * changed or deleted, and write themselves back along with their child rows. The column list, key
 * and defaults of each table are read once from the catalog and cached for the process. Signature
 * formats NF525 values and keeps an ECDSA key pair in parametre. The Replication types are
 * instructions whose Apply runs against the database: field updates, update-or-insert by code,
 * chained signing of grand total rows, and a signed archive file that _Verification can check. All
 * SQL goes through ContexteMetier, with values passed as @p parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Npgsql;
using NpgsqlTypes;
using RepGestionSQL;
using RepMetier;

namespace RepGestionBase
{
    /// <summary>
    /// Lecture means the row matches what was read or written. The indexer setter moves only
    /// Lecture to Modification, so Creation and Suppression survive later assignments.
    /// </summary>
    public enum OpMaj { Lecture, Creation, Modification, Suppression }

    public enum TypeQuarantaine { Aucun = 0, Quarantaine = 1 }

    /// <summary>
    /// One row of one table, its fields by name. GetTable gives the row that a no_ column points to,
    /// GetTables the child rows that carry this row's key. A new row carries its column defaults,
    /// its key among them.
    /// </summary>
    public class TClassTable
    {
        /// <summary>
        /// Schema of one table, shared by every row of it: column types in attnum order, Cle the
        /// first column, and Defauts one SELECT that evaluates every column's default, with NULL
        /// for columns that have none.
        /// </summary>
        private class Colonnes
        {
            public readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
            public string Cle;
            public string Defauts;
        }

        /// <summary>
        /// Cache keyed by table name, filled once per name for the life of the process and guarded
        /// by locking on itself; a schema change made later is not seen.
        /// </summary>
        private static readonly Dictionary<string, Colonnes> _Schema = new Dictionary<string, Colonnes>();

        public readonly string Nom;
        public readonly TClassTable Parent;
        protected readonly ContexteCMetier _Contexte;
        /// <summary>
        /// True only for rows made by GetTable; _Trouve then writes the found key back into Parent.
        /// </summary>
        private readonly bool _Lien;
        private Dictionary<string, object> _Valeurs = new Dictionary<string, object>();
        private readonly Dictionary<string, TClassTable> _Tables = new Dictionary<string, TClassTable>();
        private readonly Dictionary<string, TClassTable> _Listes = new Dictionary<string, TClassTable>();
        /// <summary>
        /// Set only on the holder that GetTables returns; A_Afficher and AddNewClassTable need it,
        /// so on any other row they fail on null.
        /// </summary>
        private List<TClassTable> _Lignes;
        private OpMaj _Maj = OpMaj.Lecture;
        private Replication.MagicNumber _MagicNumber;

        /// <summary>
        /// True once the row is known to exist in the database, because it was loaded or written;
        /// Ecrire uses it to choose UPDATE over INSERT and to decide whether DELETE is needed.
        /// </summary>
        public bool IsPrimaryKey { get; private set; }

        protected TClassTable(string nom, TClassTable parent, ContexteCMetier contexte, bool nouvelle, bool lien = false)
        {
            Nom = nom;
            Parent = parent;
            _Contexte = contexte;
            _Lien = lien;
            if (nouvelle)
            {
                _Maj = OpMaj.Creation;
                // A new row runs the table's default SELECT once, so a default such as a sequence
                // call gives it its key before it is ever written.
                var col = _Colonnes(contexte.ContexteMetier, nom);
                if (col.Defauts != null)
                    contexte.ContexteMetier.SQLReader(col.Defauts, data =>
                    {
                        // Values are matched to columns by position, in the order Types yields its
                        // keys, which were added in attnum order like the default list; the setter
                        // leaves _Maj at Creation.
                        int i = 0;
                        foreach (var c in col.Types.Keys)
                            this[c] = data.DataReader.GetValue(i++);
                    });
            }
        }

        private static Colonnes _Colonnes(ContexteMetier ctx, string table)
        {
            // The lock also spans the catalog query, so two threads asking for the same new table
            // read it only once, while a lookup of any other table waits.
            lock (_Schema)
            {
                if (_Schema.TryGetValue(table, out var col))
                    return col;
                col = new Colonnes();
                var defauts = new List<string>();
                ctx.SQLReader("SELECT a.attname, t.typname, pg_get_expr(d.adbin, d.adrelid) FROM pg_attribute a JOIN pg_type t ON t.oid = a.atttypid LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum WHERE a.attrelid = @p0::regclass AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum", data =>
                {
                    var nom = data.DataReader.GetString(0);
                    // Rows come in attnum order, so ?? keeps the first column as the key.
                    col.Cle = col.Cle ?? nom;
                    col.Types[nom] = _Type(data.DataReader.GetString(1));
                    // A column with no default contributes the literal NULL, which keeps this list
                    // aligned with Types.
                    defauts.Add(data.DataReader.IsDBNull(2) ? "NULL" : data.DataReader.GetString(2));
                }, table);
                // A table that yields no columns keeps Defauts null, and the constructor then sets
                // nothing.
                if (defauts.Count > 0)
                    col.Defauts = "SELECT " + string.Join(", ", defauts);
                _Schema[table] = col;
                return col;
            }
        }

        private static Type _Type(string pg)
        {
            // Only these type names get a CLR type. Text, varchar and every other name map to
            // string, so the indexer converts values for them to string.
            switch (pg)
            {
                case "int8": return typeof(long);
                case "int4": return typeof(int);
                case "int2": return typeof(short);
                case "numeric": return typeof(decimal);
                case "bool": return typeof(bool);
                case "timestamp": case "date": return typeof(DateTime);
                default: return typeof(string);
            }
        }

        private Colonnes _Col { get { return _Colonnes(_Contexte.ContexteMetier, Nom); } }

        /// <summary>The key column: the first column of the table.</summary>
        public string Cle { get { return _Col.Cle; } }

        /// <summary>A field by name, null when unset; "maj" gives the row's OpMaj state.</summary>
        public object this[string champ]
        {
            get
            {
                if (champ == "maj")
                    return _Maj;
                return _Valeurs.TryGetValue(champ, out var v) ? v : null;
            }
            set
            {
                // Conversion happens only for known columns and for values of another type; for
                // example, an int 5 set on an int8 column is stored as 5L. Null and unknown names
                // are stored as given, and Ecrire later skips names that are not columns.
                if (value != null && _Col.Types.TryGetValue(champ, out var type) && value.GetType() != type)
                    value = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                _Valeurs[champ] = value;
                if (_Maj == OpMaj.Lecture)
                    _Maj = OpMaj.Modification;
            }
        }

        public Replication.MagicNumber MagicNumber
        {
            // Made on first access and kept, so GetPrincipalMagicField on the same row always
            // gives the same Guid.
            get { return _MagicNumber ?? (_MagicNumber = Replication.MagicNumber.CreateMagic()); }
        }

        private void _Charger(Dictionary<string, object> valeurs)
        {
            // Replaces the values wholesale, dropping fields set before, and marks the row
            // unchanged and stored.
            _Valeurs = valeurs;
            _Maj = OpMaj.Lecture;
            IsPrimaryKey = true;
        }

        private static List<Dictionary<string, object>> _Lire(ContexteMetier ctx, string sql, params object[] values)
        {
            var rows = new List<Dictionary<string, object>>();
            // Runs on ctx's current connection and transaction. Each row becomes a dictionary
            // keyed by column name, with NULL as null and dates passed through Valeur.
            using (var cmd = ctx.Command(sql, values))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : ContexteMetier.Valeur(reader.GetValue(i));
                    rows.Add(row);
                }
            return rows;
        }

        /// <summary>The row that this row's column named after the table's key points to, read on first use.</summary>
        public TClassTable GetTable(string nom)
        {
            // Cached per table name: the first call reads the row, and later calls return the same
            // object even if this row's key column has changed since.
            if (!_Tables.TryGetValue(nom, out var table))
            {
                table = new TClassTable(nom, this, _Contexte, false, true);
                // The lookup column is the linked table's key; for a table whose first column is
                // no_client, it is this row's no_client value. Null or no match leaves the linked
                // row empty, with IsPrimaryKey false.
                var cle = this[table.Cle];
                if (cle != null)
                    foreach (var row in _Lire(_Contexte.ContexteMetier, $"SELECT * FROM {nom} WHERE {table.Cle} = @p0", cle))
                        table._Charger(row);
                _Tables[nom] = table;
            }
            return table;
        }

        /// <summary>Loads the first row that the conditions select; a linked row points its parent's column at it.</summary>
        public void Read(ContexteMetier ctx, ChampWhere[] where)
        {
            // Each condition is raw SQL wrapped in parentheses and ANDed, so conditions a=1 and
            // b=2 give WHERE (a=1) AND (b=2) LIMIT 1. Without ORDER BY, PostgreSQL decides which
            // row comes first.
            _Trouve(_Lire(ctx, $"SELECT * FROM {Nom} WHERE " + string.Join(" AND ", where.Select(w => "(" + w.Where + ")")) + " LIMIT 1"));
        }

        /// <summary>Loads the row of that key, as Read with conditions does.</summary>
        public void Read(ContexteMetier ctx, object cle)
        {
            _Trouve(_Lire(ctx, $"SELECT * FROM {Nom} WHERE {Cle} = @p0", cle));
        }

        private void _Trouve(List<Dictionary<string, object>> rows)
        {
            // A found row replaces the values. A miss clears only a linked row; any other row
            // keeps its previous values and state.
            if (rows.Count > 0)
                _Charger(rows[0]);
            else if (_Lien)
            {
                _Valeurs = new Dictionary<string, object>();
                IsPrimaryKey = false;
            }
            // This runs on hit or miss, so after a miss the parent's column becomes null; through
            // the indexer, this also marks an unchanged parent as Modification.
            if (_Lien)
                Parent[Cle] = this[Cle];
        }

        /// <summary>The child rows of table nom that carry this row's key.</summary>
        public TClassTable GetTables(string nom)
        {
            if (!_Listes.TryGetValue(nom, out var liste))
            {
                // The holder row carries no values of its own; it exists to own _Lignes and to
                // give AddNewClassTable its Parent, this row.
                liste = new TClassTable(nom, this, _Contexte, false);
                liste._Lignes = new List<TClassTable>();
                // The child table is filtered on a column named after this row's key column and
                // ordered by the child's own key. A row not yet stored gets an empty list without
                // a query.
                if (IsPrimaryKey)
                    foreach (var row in _Lire(_Contexte.ContexteMetier, $"SELECT * FROM {nom} WHERE {Cle} = @p0 ORDER BY {liste.Cle}", this[Cle]))
                    {
                        var ligne = new TClassTable(nom, this, _Contexte, false);
                        ligne._Charger(row);
                        liste._Lignes.Add(ligne);
                    }
                _Listes[nom] = liste;
            }
            return liste;
        }

        /// <summary>The child rows not marked for deletion, as a fresh list.</summary>
        public List<TClassTable> A_Afficher
        {
            // Holder rows only. Deleted lines stay in _Lignes until Ecrire removes them, and
            // changes to the returned list do not touch _Lignes.
            get { return _Lignes.Where(l => l._Maj != OpMaj.Suppression).ToList(); }
        }

        public TClassTable AddNewClassTable()
        {
            // Called on a holder from GetTables: the line is built as a new row with its defaults,
            // and its Parent is the owning row.
            var ligne = new TClassTable(Nom, Parent, _Contexte, true);
            ligne[Parent.Cle] = Parent[Parent.Cle];
            _Lignes.Add(ligne);
            return ligne;
        }

        public void Delete()
        {
            // Only marks the row. Nothing is removed until Ecrire runs, and a row never stored is
            // then simply dropped.
            _Maj = OpMaj.Suppression;
        }

        /// <summary>Writes the row if new or changed, then its child rows; a deleted row is removed.</summary>
        public void Ecrire(ContexteMetier ctx)
        {
            // Only names that are columns of the table are written, so fields such as maj, or ones
            // never set, are left out of the SQL.
            var colonnes = _Valeurs.Keys.Where(c => _Col.Types.ContainsKey(c)).ToList();
            if (_Maj == OpMaj.Suppression)
            {
                // Child rows of a deleted row are not visited, since the method returns here.
                if (IsPrimaryKey)
                    ctx.Execute($"DELETE FROM {Nom} WHERE {Cle} = @p0", this[Cle]);
                IsPrimaryKey = false;
                return;
            }
            // A row is written when it is not yet stored or has been changed; an unchanged stored
            // row goes straight to its children.
            if (!IsPrimaryKey || _Maj != OpMaj.Lecture)
            {
                var valeurs = colonnes.Select(c => _Valeurs[c]).ToList();
                if (IsPrimaryKey)
                {
                    valeurs.Add(this[Cle]);
                    // The key takes the parameter after the columns, so columns no_x and nom give
                    // SET no_x = @p0, nom = @p1 WHERE no_x = @p2; the key column is also set to
                    // its own value.
                    ctx.Execute($"UPDATE {Nom} SET " + string.Join(", ", colonnes.Select((c, i) => $"{c} = @p{i}")) + $" WHERE {Cle} = @p{colonnes.Count}", valeurs.ToArray());
                }
                else
                    ctx.Execute($"INSERT INTO {Nom} ({string.Join(", ", colonnes)}) VALUES (" + string.Join(", ", colonnes.Select((c, i) => "@p" + i)) + ")", valeurs.ToArray());
                // After either statement the row counts as stored and unchanged, so a second
                // Ecrire issues nothing for it.
                _Maj = OpMaj.Lecture;
                IsPrimaryKey = true;
            }
            // Children are written after their owner, so the owner row exists when they are
            // inserted. Only lists from GetTables are visited, never rows from GetTable. ToList
            // takes a snapshot so deleted lines can be removed inside the loop.
            foreach (var liste in _Listes.Values)
                foreach (var ligne in liste._Lignes.ToList())
                {
                    ligne.Ecrire(ctx);
                    if (ligne._Maj == OpMaj.Suppression)
                        liste._Lignes.Remove(ligne);
                }
        }
    }

    /// <summary>
    /// A context that knows its node number (NUR) and can name its log for a while.
    /// </summary>
    public class ContexteReplicateur : ContexteMetier
    {
        public ContexteReplicateur(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Read from UserParams, which the context loads on first access.
        /// </summary>
        public int NUR
        {
            get { return UserParams.NUR; }
        }

        /// <summary>
        /// Sets Logs.Nom until the returned object is disposed, which restores the name found at
        /// the call; nested uses must be disposed in reverse order.
        /// </summary>
        public IDisposable UseLog(string nom, bool debut, bool fin)
        {
            var ancien = Logs.Nom;
            Logs.Nom = nom;
            return new Fin(() => Logs.Nom = ancien);
        }
    }

    /// <summary>
    /// NF525 formats (amounts in cents, rates in hundredths of a percent, times yyyyMMddHHmmss) and
    /// the ECDSA P-256 key pair kept in the parametre row.
    /// </summary>
    public static class Signature
    {
        /// <summary>A tax multiplier (1.20) as hundredths of a percent (2000).</summary>
        public static string FormatNF525DocumentTaxe(decimal taxe)
        {
            // Math.Round on decimal rounds half to even; for example, 1.055 gives 0.055 × 10000 =
            // 550, written as "550".
            return decimal.ToInt64(Math.Round((taxe - 1) * 10000)).ToString(CultureInfo.InvariantCulture);
        }

        public static string FormatNF525DocumentDecimal(decimal montant)
        {
            // Also rounds half to even: 12.345 becomes 1234.5 and rounds to "1234", while 12.355
            // gives "1236".
            return decimal.ToInt64(Math.Round(montant * 100)).ToString(CultureInfo.InvariantCulture);
        }

        public static string FormatNF525DocumentNoInterne(long no)
        {
            return no.ToString(CultureInfo.InvariantCulture);
        }

        public static string FormatNF525DocumentGDH(DateTime date)
        {
            // Fourteen digits on a 24-hour clock with no separators; the DateTime kind is ignored.
            return date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>The key pair of this database, made on first use.</summary>
        public static ECDsa Cle(ContexteMetier ctx)
        {
            // A stored key, when present, replaces the fresh pair; when none is stored, the fresh
            // pair is saved so every later call imports the same one. The caller owns and disposes
            // the returned object.
            var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var privee = (string)ctx.SQLReader("SELECT cle_privee FROM parametre");
            if (privee != null)
                ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privee), out _);
            else
                ctx.Execute("UPDATE parametre SET cle_privee = @p0", Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()));
            return ecdsa;
        }

        public static string Signer(ECDsa cle, string texte)
        {
            // The text is signed as UTF-8 with SHA-256. .NET's default format gives 64 bytes for
            // P-256 (r then s), so the result is 88 base64 characters.
            return Convert.ToBase64String(cle.SignData(Encoding.UTF8.GetBytes(texte), HashAlgorithmName.SHA256));
        }

        public static bool Verifier(string clePublique, string texte, string signature)
        {
            // Bad base64 throws FormatException, and an unusable key or signature throws
            // CryptographicException; both count as not verified, the same as a mismatch.
            try
            {
                using (var ecdsa = ECDsa.Create())
                {
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(clePublique), out _);
                    return ecdsa.VerifyData(Encoding.UTF8.GetBytes(texte), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
                }
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}

namespace RepGestionBase.Replication
{
    public static class Constantes
    {
        public enum RepPriorities { LOW, NORMAL, HIGH }
        public enum JobTypes { DESCENTE, REMONTEE }
    }

    /// <summary>
    /// A random Guid, made only through CreateMagic.
    /// </summary>
    public class MagicNumber
    {
        public readonly Guid Valeur;
        private MagicNumber(Guid valeur) { Valeur = valeur; }
        public static MagicNumber CreateMagic() { return new MagicNumber(Guid.NewGuid()); }
    }

    public class Field
    {
        public readonly string Nom;
        public readonly object Valeur;
        public Field(string nom, object valeur) { Nom = nom; Valeur = valeur; }
    }

    /// <summary>
    /// A Field that also carries the MagicNumber of the row it comes from; the long overload of
    /// InsUpdateMagic passes null here.
    /// </summary>
    public class MagicField : Field
    {
        public readonly MagicNumber MagicNumber;
        public MagicField(string nom, object valeur, MagicNumber magic) : base(nom, valeur) { MagicNumber = magic; }
    }

    /// <summary>
    /// An instruction for the other nodes. Apply is its local effect on this database: a text value
    /// goes untyped, so PostgreSQL converts it to the column's type.
    /// </summary>
    public abstract class Instruction
    {
        /// <summary>
        /// Applies the instruction to ctx; SendToReplicateur runs a list of them in order inside
        /// one transaction.
        /// </summary>
        public abstract void Apply(ContexteMetier ctx);

        protected static int Executer(ContexteMetier ctx, string sql, IEnumerable<Field> champs)
        {
            using (var cmd = ctx.Command(sql))
            {
                int i = 0;
                foreach (var f in champs)
                    cmd.Parameters.Add(f.Valeur is string s ? new NpgsqlParameter("p" + i++, NpgsqlDbType.Unknown) { Value = s } : ContexteMetier.Parametre("p" + i++, f.Valeur));
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Each field once, a later field of the same name winning.</summary>
        protected static List<Field> Uniques(Field[] champs)
        {
            // GroupBy keeps the order in which names first appear, so a=1, b=2, a=3 gives a=3,
            // b=2.
            return champs.GroupBy(f => f.Nom).Select(g => g.Last()).ToList();
        }

        protected static string Set(List<Field> champs)
        {
            // Fields a and b give a = @p0, b = @p1, so the same list must be passed to Executer in
            // the same order.
            return string.Join(", ", champs.Select((f, i) => $"{f.Nom} = @p{i}"));
        }
    }

    public class Instructions : List<Instruction>
    {
    }

    public class InsUpdateMagic : Instruction
    {
        private readonly string _Table;
        private readonly Field _Champ;
        private readonly Field _Cle;

        public InsUpdateMagic(string table, Field champ, MagicField cle)
        {
            _Table = table; _Champ = champ; _Cle = cle;
        }

        /// <summary>
        /// The key column is no_ plus the table name, so table t gives no_t, with no MagicNumber.
        /// </summary>
        public InsUpdateMagic(string table, Field champ, long no) : this(table, champ, new MagicField("no_" + table, no, null))
        {
        }

        public override void Apply(ContexteMetier ctx)
        {
            // Updates only the one column on rows whose key matches; a missing row is not created.
            Executer(ctx, $"UPDATE {_Table} SET {_Champ.Nom} = @p0 WHERE {_Cle.Nom} = @p1", new[] { _Champ, _Cle });
        }
    }

    /// <summary>Updates the row with the same code_table, or inserts it.</summary>
    public class InstInsertToUpdateMagic : Instruction
    {
        private readonly string _Table;
        private readonly List<Field> _Champs;

        public InstInsertToUpdateMagic(string table, Field[] champs)
        {
            _Table = table; _Champs = Uniques(champs);
        }

        public override void Apply(ContexteMetier ctx)
        {
            // The table's code_ field must be among the fields; otherwise First throws
            // InvalidOperationException.
            var code = _Champs.First(f => f.Nom == "code_" + _Table);
            // The code is passed once more as the last parameter, so three fields give WHERE
            // code_t = @p3, and the code field also appears in SET. Zero rows updated means no
            // such row exists, and then all fields are inserted.
            if (Executer(ctx, $"UPDATE {_Table} SET {Set(_Champs)} WHERE code_{_Table} = @p{_Champs.Count}", _Champs.Append(code)) == 0)
                Executer(ctx, $"INSERT INTO {_Table} ({string.Join(", ", _Champs.Select(f => f.Nom))}) VALUES ({string.Join(", ", _Champs.Select((f, i) => "@p" + i))})", _Champs);
        }
    }

    public class InsUpdateConditionMagic : Instruction
    {
        private readonly string _Table;
        private readonly List<Field> _Champs;
        private readonly string _Condition;

        public InsUpdateConditionMagic(string table, Field[] champs, string condition)
        {
            _Table = table; _Champs = Uniques(champs); _Condition = condition;
        }

        public override void Apply(ContexteMetier ctx)
        {
            // The condition is raw SQL placed after WHERE. Every matching row is updated, and
            // nothing is inserted when no row matches.
            Executer(ctx, $"UPDATE {_Table} SET {Set(_Champs)} WHERE {_Condition}", _Champs);
        }
    }

    /// <summary>
    /// Signs a grand total row: its line in the export format, then the previous signature of the
    /// same table and node.
    /// </summary>
    public class InsSignerVente : Instruction
    {
        private readonly string _Table;
        private readonly MagicField _Cle;

        public InsSignerVente(string table, MagicField cle)
        {
            _Table = table; _Cle = cle;
        }

        public override void Apply(ContexteMetier ctx)
        {
            // The key value, as invariant text, is matched against the table's code_ column.
            var code = Convert.ToString(_Cle.Valeur, CultureInfo.InvariantCulture);
            // The previous signature comes from the signed row with the greatest smaller code
            // whose no_ masked with 16383 equals parametre's nur, with the code passed as a text
            // parameter. For the first row none exists, the concatenation adds nothing after the
            // comma, and the chain starts there.
            var precedente = (string)ctx.SQLReader($"SELECT signature FROM {_Table} WHERE signature IS NOT NULL AND code_{_Table} < @p0 AND no_{_Table} & 16383 = (SELECT nur FROM parametre) ORDER BY code_{_Table} DESC LIMIT 1", code);
            // Each signature covers the row's export line and the previous signature, so every
            // signature depends on all earlier ones in the chain for that table and node.
            using (var cle = Signature.Cle(ctx))
                ctx.Execute($"UPDATE {_Table} SET signature = @p0 WHERE code_{_Table} = @p1", Signature.Signer(cle, InsArchive.Ligne(ctx, _Table, code) + "," + precedente), code);
        }
    }

    /// <summary>
    /// Writes the period's archive file into the folder named in parametre: the signed row in the
    /// export's line format, then the public key and a signature of all lines above.
    /// </summary>
    public class InsArchive : Instruction
    {
        public enum Return { NONE, ERROR, NONECLOTED, NONECLOTURPRECEDENT, NONECLOTURDATEDEFIN }

        public enum TypeGeneneration { Mensuel, Exercice }

        /// <summary>
        /// Equals 10^16. MaxGTP keeps the remainder, so 12345678901234567.89 becomes
        /// 2345678901234567.89.
        /// </summary>
        private static readonly decimal _MaxColonne = 10000000000000000m;

        private readonly DateTime _Date;
        private readonly string _Code;
        private readonly TypeGeneneration _Type;

        public InsArchive(DateTime date, string code, TypeGeneneration type)
        {
            _Date = date; _Code = code; _Type = type;
        }

        /// <summary>A running total kept within what its numeric(18,2) column holds.</summary>
        public static decimal MaxGTP(decimal gtp)
        {
            return gtp % _MaxColonne;
        }

        private static string _Table(TypeGeneneration type)
        {
            // Mensuel selects grandtotalperiode and Exercice selects grandtotalperiodeexercice;
            // Ligne and _Verification derive the period label from the same choice.
            return type == TypeGeneneration.Mensuel ? "grandtotalperiode" : "grandtotalperiodeexercice";
        }

        /// <summary>A grand total row as the export writes it, without its signature.</summary>
        public static string Ligne(ContexteMetier ctx, string table, string code)
        {
            string ligne = null;
            // Reads the one row with that code; when none exists, ligne stays null.
            ctx.SQLReader($"SELECT code_{table}, montantpartaux, gt, gtr, gtp, heurecloture FROM {table} WHERE code_{table} = @p0", data =>
            {
                var c = data.DataReader.GetString(0);
                var exercice = table == "grandtotalperiodeexercice";
                // The fields are: code, period label, the first 4 (exercise) or 6 characters of
                // the code, montantpartaux as stored, gt, gtr and gtp in cents, and heurecloture
                // as 14 digits. They are joined with tabs; then any comma inside a field becomes a
                // semicolon and the tabs become commas, so splitting on commas gives back exactly
                // the eight fields.
                ligne = string.Join("\t", c, exercice ? "periodeexercice" : "periodemensuel", c.Substring(0, exercice ? 4 : 6), data.DataReader.GetString(1),
                    Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(2)), Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(3)),
                    Signature.FormatNF525DocumentDecimal(data.DataReader.GetDecimal(4)), Signature.FormatNF525DocumentGDH(data.DataReader.GetDateTime(5))).Replace(',', ';').Replace('\t', ',');
            }, code);
            return ligne;
        }

        public override void Apply(ContexteMetier ctx)
        {
            var table = _Table(_Type);
            // The first line is the export line followed by the signature InsSignerVente stored on
            // the row; a row not yet signed ends in a bare comma.
            var lignes = new List<string> { Ligne(ctx, table, _Code) + "," + ctx.SQLReader($"SELECT signature FROM {table} WHERE code_{table} = @p0", _Code) };
            using (var cle = Signature.Cle(ctx))
            {
                lignes.Add(Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo()));
                // The last line signs the two lines above joined with \n, the exact text
                // _Verification rebuilds.
                lignes.Add(Signature.Signer(cle, string.Join("\n", lignes)));
            }
            var dossier = (string)ctx.SQLReader("SELECT dossier_archive FROM parametre");
            Directory.CreateDirectory(dossier);
            // Named after the table, the year and month of _Date, and the code. An existing file
            // is overwritten, and the folder is created if missing. WriteAllLines ends lines with
            // the platform newline, which ReadAllLines accepts either way.
            File.WriteAllLines(Path.Combine(dossier, $"{table}_{_Date:yyyyMM}_{_Code}.txt"), lignes);
        }

        private static bool _Verification(string NameFile, TypeGeneneration type)
        {
            var lignes = File.ReadAllLines(NameFile);
            // A file of fewer than three lines, or whose first line's second field is not the
            // expected period label, fails before any signature check.
            if (lignes.Length < 3 || lignes[0].Split(',').ElementAtOrDefault(1) != (type == TypeGeneneration.Mensuel ? "periodemensuel" : "periodeexercice"))
                return false;
            // The key is taken from the file's second-to-last line, and the signed text is every
            // line but the last joined with \n. Errors reading the file are not caught.
            return Signature.Verifier(lignes[lignes.Length - 2], string.Join("\n", lignes.Take(lignes.Length - 1)), lignes[lignes.Length - 1]);
        }

        public static bool VerificationGrandTotalPeriode(string NameFile)
        {
            return _Verification(NameFile, TypeGeneneration.Mensuel);
        }

        public static bool VerificationGrandTotalPeriodeExercice(string NameFile)
        {
            return _Verification(NameFile, TypeGeneneration.Exercice);
        }
    }
}
