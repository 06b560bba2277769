/*
 * Wraps PostgreSQL access through Npgsql. It keeps a stack of connections whose bottom one carries
 * a nested transaction, builds commands with positional @p parameters, buffers reader rows so
 * callbacks may query again, and offers typed getters that turn NULL into defaults. Every query of
 * the other classes goes through Command, so its choice of connection and transaction decides
 * where their SQL runs. StringSQL builds SQL fragments as text for IN lists and dates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Npgsql;

namespace RepGestionSQL
{
    /// <summary>
    /// One PostgreSQL connection and its transaction. Values of new SQL go as parameters @p0, @p1...
    /// </summary>
    public class ContexteMetier
    {
        private readonly string _ConnectionString;
        /// <summary>
        /// The bottom entry is the connection opened by the constructor and is never popped;
        /// GetNewConnexion pushes and pops above it.
        /// </summary>
        private readonly Stack<NpgsqlConnection> _Connexions = new Stack<NpgsqlConnection>();
        private NpgsqlTransaction _Transaction;
        /// <summary>
        /// Depth of nested Transaction calls: only the step from 0 to 1 opens a transaction, and
        /// only the step from 1 to 0 commits it.
        /// </summary>
        private int _NiveauTransaction;
        private ralrifen_Systeme.Parametre.MetierParametre _UserParams;

        public logger.Logs Logs = new logger.Logs();

        public ContexteMetier(string connectionString)
        {
            _ConnectionString = connectionString;
            _Connexions.Push(_Ouvrir());
        }

        private NpgsqlConnection _Ouvrir()
        {
            var cnx = new NpgsqlConnection(_ConnectionString);
            cnx.Open();
            return cnx;
        }

        public ralrifen_Systeme.Parametre.MetierParametre UserParams
        {
            // Loaded on first access and kept for the life of the context.
            get { return _UserParams ?? (_UserParams = ralrifen_Systeme.Parametre.MetierParametre.Load(this)); }
        }

        public NpgsqlCommand Command(string sql, params object[] values)
        {
            // Commands use the top connection but get the transaction only while the base
            // connection is alone. Under GetNewConnexion they run outside it, and PostgreSQL
            // commits each statement on its own.
            var cmd = new NpgsqlCommand(sql, _Connexions.Peek(), _Connexions.Count == 1 ? _Transaction : null);
            // Values bind by position: values[0] is @p0, values[1] is @p1.
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.Add(Parametre("p" + i, values[i]));
            return cmd;
        }

        /// <summary>A DateTime goes without its kind (timestamp columns); a null goes as DBNull.</summary>
        public static NpgsqlParameter Parametre(string name, object value)
        {
            if (value is DateTime d)
                value = DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
            return new NpgsqlParameter(name, value ?? DBNull.Value);
        }

        /// <summary>A date column reads as a DateTime.</summary>
        public static object Valeur(object v)
        {
            // A DateOnly becomes midnight of that day; anything else, DBNull included, passes
            // through unchanged.
            return v is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : v;
        }

        public int Execute(string sql, params object[] values)
        {
            using (var cmd = Command(sql, values))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>All rows are read first, then the callback runs once per row, so it may query again.</summary>
        public void SQLReader(string sql, Action<SQLReaderResult> callback, params object[] values)
        {
            // The reader is closed before the first callback, since Npgsql allows only one open
            // reader per connection; the whole result is held in memory meanwhile.
            var rows = new List<object[]>();
            using (var cmd = Command(sql, values))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = Valeur(reader.GetValue(i));
                    rows.Add(row);
                }
            foreach (var row in rows)
                callback(new SQLReaderResult(row));
        }

        /// <summary>First column of the first row; null when there is no row or the value is NULL.</summary>
        public object SQLReader(string sql, params object[] values)
        {
            using (var cmd = Command(sql, values))
            {
                var v = Valeur(cmd.ExecuteScalar());
                return v is DBNull ? null : v;
            }
        }

        public List<long> SqlQueryListInt64(string sql, params object[] values)
        {
            var list = new List<long>();
            // A NULL value adds 0, since GetInt64 maps NULL to 0.
            SQLReader(sql, data => list.Add(data.DataReader.GetInt64(0)), values);
            return list;
        }

        public T SqlQueryScalar<T>(string sql, params object[] values)
        {
            var v = SQLReader(sql, values);
            // No row or a NULL gives default(T), such as 0 for int; otherwise the value is
            // converted, so a long 7 becomes an int 7.
            return v == null ? default(T) : (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>Queries run on a connection of their own until the result is disposed.</summary>
        public IDisposable GetNewConnexion()
        {
            _Connexions.Push(_Ouvrir());
            // Disposal pops the top connection, so nested uses must be disposed in reverse order
            // of creation.
            return new Fin(() => _Connexions.Pop().Dispose());
        }

        /// <summary>Transactions nest: only the outermost Commit writes; RollBack undoes them all.</summary>
        public void Transaction()
        {
            if (_NiveauTransaction++ == 0)
                _Transaction = _Connexions.Last().BeginTransaction();
        }

        public void Commit()
        {
            // A Commit with no open level does nothing. For example, Transaction, Transaction,
            // Commit, Commit writes only at the second Commit.
            if (_NiveauTransaction > 0 && --_NiveauTransaction == 0)
            {
                _Transaction.Commit();
                _Transaction = null;
            }
        }

        public void RollBack()
        {
            if (_Transaction != null)
                _Transaction.Rollback();
            // Resets the depth to 0, so Commit calls from outer levels that follow do nothing:
            // Transaction, Transaction, RollBack, Commit leaves nothing written.
            _Transaction = null;
            _NiveauTransaction = 0;
        }

        public virtual void SendToReplicateur(RepGestionBase.Replication.Instructions Instructions, RepGestionBase.Replication.Constantes.RepPriorities Priorite = RepGestionBase.Replication.Constantes.RepPriorities.NORMAL, RepGestionBase.Replication.Constantes.JobTypes Type = RepGestionBase.Replication.Constantes.JobTypes.DESCENTE, string Destination = null)
        {
            Transaction();
            try
            {
                // Instructions run locally in list order. One failure rolls back all of them,
                // along with any transaction the caller opened, and the exception is rethrown.
                foreach (var instruction in Instructions)
                    instruction.Apply(this);
                Commit();
            }
            catch
            {
                RollBack();
                throw;
            }
        }

        /// <summary>
        /// Runs its action on each Dispose call, so a second Dispose would pop or restore again.
        /// </summary>
        internal class Fin : IDisposable
        {
            private readonly Action _Action;
            public Fin(Action action) { _Action = action; }
            public void Dispose() { _Action(); }
        }
    }

    public class SQLReaderResult
    {
        public readonly Lecteur DataReader;

        public SQLReaderResult(object[] row)
        {
            DataReader = new Lecteur(row);
        }

        /// <summary>Typed getters that convert the column; NULL reads as 0, "" or false.</summary>
        public class Lecteur
        {
            private readonly object[] _Row;
            public Lecteur(object[] row) { _Row = row; }

            public bool IsDBNull(int i) { return _Row[i] is DBNull; }
            /// <summary>
            /// Converts with Convert.ChangeType and the invariant culture; for example, GetInt64 on
            /// an int4 value gives a long, and GetString on 12.50m gives "12.50". A value that
            /// cannot be converted throws.
            /// </summary>
            private T _Get<T>(int i, T defaut) { return IsDBNull(i) ? defaut : (T)Convert.ChangeType(_Row[i], typeof(T), CultureInfo.InvariantCulture); }
            public long GetInt64(int i) { return _Get(i, 0L); }
            public int GetInt32(int i) { return _Get(i, 0); }
            public string GetString(int i) { return _Get(i, ""); }
            public decimal GetDecimal(int i) { return _Get(i, 0m); }
            public bool GetBoolean(int i) { return _Get(i, false); }
            public DateTime GetDateTime(int i) { return _Get(i, DateTime.MinValue); }
            public object GetValue(int i) { return IsDBNull(i) ? null : _Row[i]; }
        }
    }

    public static class StringSQL
    {
        public static string GenerationIN(List<long> values)
        {
            // An empty list gives NULL, so IN (NULL) matches no row instead of being a syntax
            // error.
            return values.Count == 0 ? "NULL" : string.Join(",", values);
        }

        public static string GenerationINCote(List<string> values)
        {
            // Each value is quoted and its single quotes are doubled, so l'an becomes 'l''an'.
            return values.Count == 0 ? "NULL" : string.Join(",", values.Select(v => "'" + v.Replace("'", "''") + "'"));
        }

        public static string FormatSQLDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string FormatSQLDateTime(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
