// Stand-in for the VistaDB provider's command (VistaDB is not served): runs on SQLite, after
// translating the engine's SQL that SQLite lacks.
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace VistaDB.Provider
{
    /// <summary>
    /// A command. The SQL text is translated when set: @@IDENTITY and DATEDIFF(part, a, b) become
    /// their SQLite forms (square-bracket names, BETWEEN, LIKE and TRUE SQLite takes as they are). Readers it returns give values typed by the declared
    /// column types.
    /// </summary>
    public class VistaDBCommand : SqliteCommand
    {
        public override string CommandText
        {
            get { return base.CommandText; }
            set { base.CommandText = Translate(value); }
        }

        /// <summary>Rewrites the engine's SQL into SQLite's.</summary>
        internal static string Translate(string sql)
        {
            if (sql == null)
            {
                return null;
            }
            sql = Regex.Replace(sql, @"@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);
            return TranslateDateDiff(sql);
        }

        /// <summary>
        /// DATEDIFF(part, a, b) counts the part's boundaries crossed from a to b: whole seconds,
        /// minutes, hours or days between the two values truncated to that part.
        /// </summary>
        private static string TranslateDateDiff(string sql)
        {
            Match m = Regex.Match(sql, @"\bDATEDIFF\s*\(", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return sql;
            }
            int start = m.Index + m.Length;
            int depth = 1;
            int end = start;
            int comma1 = -1, comma2 = -1;
            for (; end < sql.Length && depth > 0; end++)
            {
                char c = sql[end];
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 1)
                {
                    if (comma1 < 0) comma1 = end; else if (comma2 < 0) comma2 = end;
                }
            }
            if (depth != 0 || comma2 < 0)
            {
                return sql;
            }
            string part = sql.Substring(start, comma1 - start).Trim().ToLowerInvariant();
            string a = TranslateDateDiff(sql.Substring(comma1 + 1, comma2 - comma1 - 1).Trim());
            string b = TranslateDateDiff(sql.Substring(comma2 + 1, end - 1 - comma2 - 1).Trim());
            int seconds;
            switch (part)
            {
                case "second": case "ss": case "s": seconds = 1; break;
                case "minute": case "mi": case "n": seconds = 60; break;
                case "hour": case "hh": seconds = 3600; break;
                case "day": case "dd": case "d": seconds = 86400; break;
                default: throw new ArgumentException("DATEDIFF part not supported: " + part);
            }
            StringBuilder diff = new StringBuilder("(");
            diff.AppendFormat("CAST(strftime('%s', {0}) AS INTEGER) / {2} - CAST(strftime('%s', {1}) AS INTEGER) / {2}", b, a, seconds);
            diff.Append(")");
            return sql.Substring(0, m.Index) + diff + TranslateDateDiff(sql.Substring(end));
        }

        private void JoinPendingTransaction()
        {
            VistaDBConnection connection = Connection as VistaDBConnection;
            if (Transaction == null && connection != null)
            {
                Transaction = connection.PendingTransaction;
            }
        }

        public override int ExecuteNonQuery()
        {
            JoinPendingTransaction();
            return base.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            JoinPendingTransaction();
            return base.ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            JoinPendingTransaction();
            return new VistaDBDataReader(base.ExecuteReader(behavior));
        }
    }
}
