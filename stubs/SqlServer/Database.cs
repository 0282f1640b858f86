// Stand-in for SQL Server: hands each statement on to SQLite, in the database file it is given,
// attached as the schema "dbo" so that dbo.<table> reaches the schema's tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// Only five column types are reported here, where SQL Server reports many more, such as bit,
    /// decimal and datetime.
    /// </summary>
    public enum ColumnType { Int, BigInt, Float, NVarChar, VarBinary }

    public sealed class Database : IDisposable
    {
        public sealed class Column
        {
            public string Name;
            public ColumnType Type;
        }

        public sealed class Result
        {
            public List<Column> Columns;
            public List<object[]> Rows = new List<object[]>();
            public int RecordsAffected;
        }

        private readonly object gate = new object();
        private readonly SqliteConnection connection;

        /// <summary>
        /// The schema runs when the database has no tables yet.
        /// </summary>
        public Database(string file, string schemaFile)
        {
            connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            Execute("ATTACH DATABASE @file AS dbo", new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("@file", Path.GetFullPath(file)) });
            if (Execute("SELECT COUNT(*) FROM dbo.sqlite_master", null).Rows[0][0].Equals(0L))
            {
                Execute(File.ReadAllText(schemaFile), null);
            }
        }

        public Result Execute(string sql, IList<KeyValuePair<string, object>> parameters)
        {
            // Every statement waits on one lock, so none run side by side, unlike SQL Server,
            // which serves statements from several connections at once.
            lock (gate)
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (var parameter in parameters ?? new List<KeyValuePair<string, object>>())
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    }
                    var result = new Result();
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount > 0)
                        {
                            var declared = new string[reader.FieldCount];
                            while (reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                result.Rows.Add(row);
                                for (var i = 0; i < declared.Length; i++)
                                {
                                    declared[i] = declared[i] ?? (row[i] is DBNull ? null : reader.GetDataTypeName(i).ToUpperInvariant());
                                }
                            }
                            result.Columns = Enumerable.Range(0, reader.FieldCount)
                                .Select(i => new Column { Name = reader.GetName(i), Type = TypeOf(declared[i] ?? "", result.Rows.Select(r => r[i])) }).ToList();
                        }
                        while (reader.NextResult())
                        {
                        }
                        result.RecordsAffected = reader.RecordsAffected;
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// From the declared type, or from the values when SQLite knows none: an integer column is
        /// int unless a value needs 64 bits.
        /// </summary>
        private static ColumnType TypeOf(string declared, IEnumerable<object> values)
        {
            if (declared.Contains("CHAR") || declared.Contains("TEXT")) return ColumnType.NVarChar;
            if (declared.Contains("BIGINT")) return ColumnType.BigInt;
            if (declared.Contains("INT"))
            {
                // An integer column is reported as bigint when any value exceeds 32 bits, where
                // SQL Server reports the column's declared type whatever values it holds.
                return values.Where(v => !(v is DBNull)).All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? ColumnType.Int : ColumnType.BigInt;
            }
            if (declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB") || declared.Contains("DEC") || declared.Contains("NUM")) return ColumnType.Float;
            if (declared.Contains("BLOB") || declared.Contains("BINARY")) return ColumnType.VarBinary;
            return ColumnType.NVarChar;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
