/*
 * Writes timestamped log lines, each with an optional name, a level and the message. AuditNF525
 * shares its parent's writer and labels each audit event with its number.
 */
using System;
using System.IO;

namespace logger
{
    /// <summary>
    /// The log: one line per message on standard error, unless the caller gives its own writer.
    /// </summary>
    public class Logs
    {
        public TextWriter Sortie;
        public string Nom = "";
        public readonly AuditNF525 NF525;

        public Logs(TextWriter sortie = null)
        {
            // Null is kept as is, so each write falls back to standard error when it happens.
            Sortie = sortie;
            NF525 = new AuditNF525(this);
        }

        public void Ecrire(string niveau, string message)
        {
            (Sortie ?? Console.Error).WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}{2} {3}", DateTime.Now, Nom == "" ? "" : Nom + " ", niveau, message);
        }

        /// <summary>
        /// With no args the text is written as is, so braces in it are not parsed as format items.
        /// </summary>
        public void Info(string format, params object[] args) { Ecrire("INFO", args.Length == 0 ? format : string.Format(format, args)); }
        public void Warning(string message) { Ecrire("WARNING", message); }
        public void Error(Exception ex) { Ecrire("ERROR", ex.ToString()); }

        /// <summary>NF525 audit events, each written with its event number.</summary>
        public class AuditNF525
        {
            private readonly Logs _Logs;
            public AuditNF525(Logs logs) { _Logs = logs; }

            /// <summary>
            /// The level becomes "AUDIT " followed by the event number, for example "AUDIT 50".
            /// </summary>
            private void _Audit(int evenement, string message) { _Logs.Ecrire("AUDIT " + evenement, message); }
            public void Audit330_InitialisationPeriode(string message) { _Audit(330, message); }
            public void Audit50_CloturePeriode(string message) { _Audit(50, message); }
            public void Audit60_ClotureExercice(string message) { _Audit(60, message); }
            /// <summary>
            /// The old and new values follow the message as "message : old -&gt; new".
            /// </summary>
            public void Audit270_ModificationParametre(string message, string ancien, string nouveau) { _Audit(270, message + " : " + ancien + " -> " + nouveau); }
        }
    }
}
