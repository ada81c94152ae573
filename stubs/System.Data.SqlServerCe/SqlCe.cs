// Stand-in for SQL Server CE (System.Data.SqlServerCe, a Windows-only native engine): only the
// members that UtilityDB calls, over SQLite through Mono.Data.Sqlite. The SQL stays in SQL CE's
// dialect; what SQLite lacks is translated here.
using Mono.Data.Sqlite;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine : IDisposable
    {
        private readonly string connStr;

        public SqlCeEngine(string connectionString)
        {
            connStr = connectionString;
        }

        /// <summary>
        /// Creates the empty database file; fails when it exists.
        /// </summary>
        public void CreateDatabase()
        {
            var nomeFile = SqlCeConnection.NomeFile(connStr);
            if (File.Exists(nomeFile))
                throw new IOException("Il database esiste già: " + nomeFile);
            SqliteConnection.CreateFile(nomeFile);
        }

        public void Dispose() { }
    }

    public class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Sqlite;

        public SqlCeConnection(string connectionString)
        {
            Sqlite = new SqliteConnection("Data Source=" + NomeFile(connectionString) + "; FailIfMissing=True;");
        }

        /// <summary>
        /// Data Source, with '\' turned into '/' as MONO_IOMAP does for File.Exists. Case Sensitive
        /// needs nothing: SQLite compares text case-sensitively.
        /// </summary>
        internal static string NomeFile(string connectionString)
        {
            return Regex.Match(connectionString, @"Data Source\s*=\s*([^;]+)", RegexOptions.IgnoreCase).Groups[1].Value.Trim().Replace('\\', '/');
        }

        public ConnectionState State => Sqlite.State;

        public void Open() => Sqlite.Open();

        public void Dispose() => Sqlite.Dispose();
    }

    public class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand sqlite;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            sqlite = new SqliteCommand(Traduci(commandText), connection.Sqlite);
        }

        public SqlCeParameterCollection Parameters { get; } = new SqlCeParameterCollection();

        /// <summary>
        /// IDENTITY (1, 1) on the INT key, GETDATE() and SELECT TOP n in SQLite's terms: an INTEGER
        /// primary key is numbered by SQLite from 1.
        /// </summary>
        private static string Traduci(string sql)
        {
            sql = sql.Replace("INT NOT NULL IDENTITY (1, 1)", "INTEGER NOT NULL").Replace("GETDATE()", "(datetime('now', 'localtime'))");
            var top = Regex.Match(sql, @"^SELECT TOP (\d+) ");
            return top.Success ? "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value : sql;
        }

        private SqliteCommand Prepara()
        {
            sqlite.Parameters.Clear();
            foreach (var par in Parameters)
                sqlite.Parameters.AddWithValue(par.ParameterName, par.Valore());
            return sqlite;
        }

        public int ExecuteNonQuery() => Prepara().ExecuteNonQuery();

        public DbDataReader ExecuteReader() => Prepara().ExecuteReader();

        public void Dispose() => sqlite.Dispose();
    }

    public class SqlCeParameterCollection : KeyedCollection<string, SqlCeParameter>
    {
        protected override string GetKeyForItem(SqlCeParameter item) => item.ParameterName;
    }

    public class SqlCeParameter
    {
        public SqlCeParameter(string parameterName, SqlDbType dbType, int size = 0)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        public string ParameterName { get; }
        public SqlDbType SqlDbType { get; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// A Decimal is rounded to Scale decimals and must fit Precision digits, as NUMERIC does.
        /// </summary>
        internal object Valore()
        {
            if (SqlDbType != SqlDbType.Decimal)
                return Value;
            var valore = Math.Round(Convert.ToDecimal(Value), Scale);
            if (Math.Abs(valore) >= (decimal)Math.Pow(10, Precision - Scale))
                throw new OverflowException("Il valore " + valore + " non sta in NUMERIC(" + Precision + ", " + Scale + ").");
            return valore;
        }
    }
}
