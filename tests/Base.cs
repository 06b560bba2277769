/*
 * Each instance creates a new, uniquely named database on the server given by ENTERPRISE_DB and
 * loads sql/schema.sql into it, finding the file by walking up from the build directory. The
 * archive folder in parametre is then pointed at a temporary folder named after the database.
 * Executer opens a new connection for every statement, so no connection is shared between calls.
 */
using System;
using System.IO;
using System.Linq;
using Npgsql;
using RepGestionBase;

namespace Tests
{
    /// <summary>A fresh database made from sql/schema.sql, on the server that ENTERPRISE_DB names; one per test.</summary>
    public sealed class Base
    {
        public readonly string Cnx;

        public Base()
        {
            // Throws straight away when the variable is not set.
            var builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("ENTERPRISE_DB") ?? throw new InvalidOperationException("ENTERPRISE_DB: run through ./with-postgres.sh"));
            // "t" followed by 32 hex digits starts with a letter and has no hyphens, so it works
            // as an unquoted database name.
            var nom = "t" + Guid.NewGuid().ToString("N");
            // Runs against the database the variable names, before the builder is switched to the
            // new one.
            Executer(builder.ConnectionString, $"CREATE DATABASE {nom}");
            builder.Database = nom;
            Cnx = builder.ConnectionString;
            var dir = AppContext.BaseDirectory;
            // Climbs one parent at a time; the trailing slash is trimmed so that GetDirectoryName
            // drops a whole level.
            while (!File.Exists(Path.Combine(dir, "sql", "schema.sql")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            Executer(Cnx, File.ReadAllText(Path.Combine(dir, "sql", "schema.sql")));
            Executer(Cnx, "UPDATE parametre SET dossier_archive = @p0", Path.Combine(Path.GetTempPath(), nom));
        }

        public static object Executer(string cnx, string sql, params object[] values)
        {
            using (var c = new NpgsqlConnection(cnx))
            {
                c.Open();
                using (var cmd = new NpgsqlCommand(sql, c))
                {
                    for (int i = 0; i < values.Length; i++)
                        cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                    // Gives the first column of the first row, or null; the schema script's result
                    // is ignored.
                    return cmd.ExecuteScalar();
                }
            }
        }

        public object Sql(string sql, params object[] values)
        {
            return Executer(Cnx, sql, values);
        }

        /// <summary>Inserts one row, its columns from the fields of an anonymous object; gives its key.</summary>
        public long Ins(string table, object valeurs)
        {
            var champs = valeurs.GetType().GetProperties();
            // Property names become the column names, and the same array yields the matching @p
            // indices and values, so columns and values stay aligned.
            return (long)Sql($"INSERT INTO {table} ({string.Join(", ", champs.Select(p => p.Name))}) VALUES ({string.Join(", ", champs.Select((p, i) => "@p" + i))}) RETURNING no_{table}",
                champs.Select(p => p.GetValue(valeurs)).ToArray());
        }

        public ContexteReplicateur Contexte()
        {
            return new ContexteReplicateur(Cnx);
        }
    }
}
