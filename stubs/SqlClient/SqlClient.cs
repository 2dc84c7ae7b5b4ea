// Stand-in for SQL Server and System.Data.SqlClient: the called types over a SQLite file holding the Runtime database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Unlike the library's SqlException, which is sealed and has no public constructor, this one
    /// can be built with any message; it is thrown here for SQLite errors and for unknown
    /// procedures.
    /// </summary>
    public class SqlException : DbException
    {
        public SqlException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Derives from nothing but IDisposable, unlike the library's SqlConnection, which is a
    /// DbConnection.
    /// </summary>
    public class SqlConnection : IDisposable
    {
        private readonly string connectionString;

        public SqlConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        internal SqliteConnection Inner { get; private set; }

        /// <summary>
        /// The Data Source or Server value is opened as a SQLite file path with pooling off, not as
        /// a server name, and no credentials in the connection string are checked.
        /// </summary>
        public void Open()
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object source;
            if (!builder.TryGetValue("Data Source", out source) && !builder.TryGetValue("Server", out source))
            {
                throw new SqlException("The connection string names no Data Source.");
            }

            string path = Convert.ToString(source, CultureInfo.InvariantCulture);

            // The caller is the logged-in user, as under Windows authentication.
            string caller = Thread.CurrentPrincipal?.Identity?.Name;
            caller = string.IsNullOrEmpty(caller) ? Environment.UserName : caller;

            Inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 30 }.ToString());
            Inner.Open();
            Inner.CreateFunction("SUSER_SNAME", () => caller);
            RuntimeDatabase.EnsureCreated(Inner);
        }

        public void Close()
        {
            Inner?.Close();
        }

        public void Dispose()
        {
            Inner?.Dispose();
            Inner = null;
        }
    }

    public class SqlParameter
    {
        public SqlParameter()
        {
        }

        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        public string ParameterName { get; set; }
        public SqlDbType SqlDbType { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public object Value { get; set; }

        internal string Name => ParameterName.TrimStart('@');
    }

    public class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        private readonly List<SqlParameter> items = new List<SqlParameter>();

        public SqlParameter Add(SqlParameter parameter)
        {
            items.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Unlike the library's SqlParameterCollection, AddWithValue here leaves SqlDbType at its
        /// zero value, BigInt, instead of inferring it from the value; Execute only checks
        /// SqlDbType for Structured.
        /// </summary>
        public SqlParameter Add(string parameterName, SqlDbType dbType) => Add(new SqlParameter(parameterName, dbType));

        public SqlParameter AddWithValue(string parameterName, object value) => Add(new SqlParameter { ParameterName = parameterName, Value = value });

        public IEnumerator<SqlParameter> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SqlCommand : IDisposable
    {
        public SqlCommand(string commandText, SqlConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        /// <summary>
        /// Stored but never applied; the connection's DefaultTimeout of 30 seconds governs instead,
        /// whereas the library honours CommandTimeout.
        /// </summary>
        public int CommandTimeout { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlDataReader ExecuteReader() => new SqlDataReader(Execute());

        public int ExecuteNonQuery()
        {
            Execute();
            // Always -1 here, while the library returns the rows affected by INSERT, UPDATE and
            // DELETE.
            return -1;
        }

        public object ExecuteScalar()
        {
            DataTable first = Execute().FirstOrDefault();
            return first != null && first.Rows.Count > 0 ? first.Rows[0][0] : null;
        }

        /// <summary>
        /// Does nothing in this stub.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Runs the command (a stored procedure runs as its SQL with the command's parameters) and reads every result set.
        /// </summary>
        private List<DataTable> Execute()
        {
            if (Connection?.Inner == null)
            {
                throw new InvalidOperationException("ExecuteReader requires an open connection.");
            }

            string sql = CommandText;
            if (CommandType == CommandType.StoredProcedure)
            {
                // A procedure's body is read from an embedded script named without "dbo." and run
                // in SQLite, rather than being executed on a server.
                sql = RuntimeDatabase.ReadScript(CommandText.Replace("dbo.", string.Empty)) ?? throw new SqlException("Could not find stored procedure '" + CommandText + "'.");
            }

            var tables = new List<string>();
            try
            {
                foreach (SqlParameter parameter in Parameters.Where(p => p.SqlDbType == SqlDbType.Structured))
                {
                    string table = "tvp_" + parameter.Name;
                    CreateTableParameter(table, parameter.Value as DataTable);
                    tables.Add(table);
                    sql = Regex.Replace(sql, "@" + parameter.Name + @"\b", table, RegexOptions.IgnoreCase);
                }

                sql = TSql.Translate(sql);
                using (var command = Connection.Inner.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (SqlParameter parameter in Parameters.Where(p => p.SqlDbType != SqlDbType.Structured && p.Direction != ParameterDirection.ReturnValue))
                    {
                        command.Parameters.AddWithValue("@" + parameter.Name, ToSqlite(parameter.Value));
                    }

                    // A parameter the SQL names but the caller leaves out is NULL, as an optional procedure argument.
                    foreach (string name in Regex.Matches(sql, @"(?<![\w@])@(\w+)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        if (!command.Parameters.Contains("@" + name))
                        {
                            command.Parameters.AddWithValue("@" + name, DBNull.Value);
                        }
                    }

                    // Unlike SQL Server, which returns OUTPUT and RETURN values apart from result
                    // sets, they are read here from the last result set.
                    List<DataTable> results = Read(command);
                    SetOutputValues(results.LastOrDefault());
                    return results;
                }
            }
            catch (SqliteException ex)
            {
                throw new SqlException(ex.Message, ex);
            }
            finally
            {
                foreach (string table in tables)
                {
                    using (var drop = Connection.Inner.CreateCommand())
                    {
                        drop.CommandText = "DROP TABLE IF EXISTS temp." + table;
                        drop.ExecuteNonQuery();
                    }
                }
            }
        }

        private void CreateTableParameter(string table, DataTable rows)
        {
            var columns = rows.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]").ToList();
            using (var command = Connection.Inner.CreateCommand())
            {
                command.CommandText = "CREATE TEMP TABLE " + table + " (" + string.Join(", ", columns) + ")";
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO temp." + table + " VALUES (" + string.Join(", ", columns.Select((c, i) => "@c" + i)) + ")";
                foreach (DataRow row in rows.Rows)
                {
                    command.Parameters.Clear();
                    for (int i = 0; i < columns.Count; i++)
                    {
                        command.Parameters.AddWithValue("@c" + i, ToSqlite(row[i]));
                    }

                    command.ExecuteNonQuery();
                }
            }
        }

        private static List<DataTable> Read(SqliteCommand command)
        {
            var results = new List<DataTable>();
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0)
                    {
                        continue;
                    }

                    var table = new DataTable { Locale = CultureInfo.InvariantCulture };
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i);
                        table.Columns.Add(table.Columns.Contains(name) ? name + i : name, typeof(object));
                    }

                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            values[i] = FromSqlite(reader.IsDBNull(i) ? null : reader.GetValue(i), reader.GetDataTypeName(i));
                        }

                        table.Rows.Add(values);
                    }

                    results.Add(table);
                }
                while (reader.NextResult());
            }

            return results;
        }

        /// <summary>
        /// OUTPUT and RETURN values come from what the procedure selects last: the column of the parameter's name,
        /// else (for the return value) the first column.
        /// </summary>
        private void SetOutputValues(DataTable last)
        {
            foreach (SqlParameter parameter in Parameters.Where(p => p.Direction != ParameterDirection.Input))
            {
                if (last == null || last.Rows.Count == 0)
                {
                    parameter.Value = DBNull.Value;
                }
                else if (last.Columns.Contains(parameter.Name))
                {
                    parameter.Value = last.Rows[0][parameter.Name];
                }
                else if (parameter.Direction == ParameterDirection.ReturnValue)
                {
                    parameter.Value = last.Rows[0][0];
                }
            }
        }

        private static object ToSqlite(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }

            return value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture) : value;
        }

        /// <summary>
        /// Gives a value the CLR type SQL Server would: int for integers (bigint columns stay long), bool for bit,
        /// DateTime for date and time columns.
        /// </summary>
        private static object FromSqlite(object value, string declaredType)
        {
            string type = (declaredType ?? string.Empty).ToUpperInvariant();
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case string text when type.Contains("DATE") || type.Contains("TIME"):
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                case long number when type == "BIT":
                    return number != 0;
                case long number when type != "BIGINT" && number >= int.MinValue && number <= int.MaxValue:
                    return (int)number;
                default:
                    return value;
            }
        }
    }

    /// <summary>
    /// Reads the result sets a command returned.
    /// </summary>
    public class SqlDataReader : DbDataReader
    {
        private readonly DataTableReader inner;

        internal SqlDataReader(List<DataTable> results)
        {
            // Every result set is already read into memory, so the reader never streams rows as
            // the library's reader does.
            inner = new DataTableReader(results.Count > 0 ? results.ToArray() : new[] { new DataTable() });
        }

        public override object this[int ordinal] => inner[ordinal];
        public override object this[string name] => inner[name];
        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(inner[ordinal]);
        public override byte GetByte(int ordinal) => Convert.ToByte(inner[ordinal]);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => Convert.ToChar(inner[ordinal]);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(inner[ordinal], CultureInfo.InvariantCulture);
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(inner[ordinal], CultureInfo.InvariantCulture);
        public override double GetDouble(int ordinal) => Convert.ToDouble(inner[ordinal], CultureInfo.InvariantCulture);
        public override IEnumerator GetEnumerator() => inner.GetEnumerator();
        /// <summary>
        /// Each column is typed object, so this gives typeof(object) for every column rather than
        /// the column's own CLR type.
        /// </summary>
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => Convert.ToSingle(inner[ordinal], CultureInfo.InvariantCulture);
        public override Guid GetGuid(int ordinal) => Guid.Parse(Convert.ToString(inner[ordinal], CultureInfo.InvariantCulture));
        public override short GetInt16(int ordinal) => Convert.ToInt16(inner[ordinal], CultureInfo.InvariantCulture);
        /// <summary>
        /// These getters convert whatever value is stored, where the library's reader throws
        /// InvalidCastException for a column of another type.
        /// </summary>
        public override int GetInt32(int ordinal) => Convert.ToInt32(inner[ordinal], CultureInfo.InvariantCulture);
        public override long GetInt64(int ordinal) => Convert.ToInt64(inner[ordinal], CultureInfo.InvariantCulture);
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetString(int ordinal) => Convert.ToString(inner[ordinal], CultureInfo.InvariantCulture);
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool NextResult() => inner.NextResult();
        public override bool Read() => inner.Read();
        public override DataTable GetSchemaTable() => inner.GetSchemaTable();
    }

    /// <summary>
    /// The Runtime database's tables, procedures and functions: SQL scripts embedded from stubs/Sql.
    /// </summary>
    internal static class RuntimeDatabase
    {
        private static readonly Assembly Scripts = typeof(RuntimeDatabase).Assembly;

        internal static string ReadScript(string name)
        {
            using (Stream stream = Scripts.GetManifestResourceStream(name + ".sql"))
            {
                return stream == null ? null : new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// Creates the tables and their shipped rows when the database file lacks them.
        /// </summary>
        internal static void EnsureCreated(SqliteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA user_version";
                if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                {
                    return;
                }

                command.CommandText = "BEGIN IMMEDIATE";
                command.ExecuteNonQuery();
                foreach (string name in Scripts.GetManifestResourceNames().Where(n => n.StartsWith("Schema.", StringComparison.Ordinal)).OrderBy(n => n, StringComparer.Ordinal))
                {
                    command.CommandText = ReadScript(name.Substring(0, name.Length - 4));
                    command.ExecuteNonQuery();
                }

                command.CommandText = "PRAGMA user_version = 1; COMMIT";
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Translates the T-SQL idioms the project's queries use into SQLite's dialect.
    /// </summary>
    internal static class TSql
    {
        /// <summary>
        /// Translation is by regular expressions over the text and covers only the listed patterns;
        /// any other T-SQL reaches SQLite unchanged.
        /// </summary>
        internal static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"WITH\s*\(\s*NOLOCK\s*\)", string.Empty, RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bdbo\.(\w+)\s*\(([^()]*)\)", CallFunction, RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", string.Empty, RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bN'", "'");
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bGETUTCDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f', 'now')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"'(\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:\d{2})?)'", m => "'" + DateTimeOffset.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'");
            sql = Regex.Replace(sql, @"\bOFFSET\s+(\d+)\s+ROWS(\s+FETCH\s+(NEXT|FIRST)\s+(\d+)\s+ROWS\s+ONLY)?", m => "LIMIT " + (m.Groups[4].Success ? m.Groups[4].Value : "-1") + " OFFSET " + m.Groups[1].Value, RegexOptions.IgnoreCase);

            // DECLARE @v type = (expression); : the expression stands wherever @v is read.
            Match declare;
            while ((declare = Regex.Match(sql, @"\bDECLARE\s+@(\w+)\s+\w+(\s*\([\d,\s]+\))?\s*=\s*([^;]+);", RegexOptions.IgnoreCase)).Success)
            {
                string rest = sql.Substring(declare.Index + declare.Length);
                rest = Regex.Replace(rest, "@" + declare.Groups[1].Value + @"\b", "(" + declare.Groups[3].Value.Trim() + ")", RegexOptions.IgnoreCase);
                sql = sql.Substring(0, declare.Index) + rest;
            }

            // SELECT TOP n ... : LIMIT n at the end of the statement.
            return string.Join(";", sql.Split(';').Select(statement =>
            {
                Match top = Regex.Match(statement, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
                return top.Success ? statement.Remove(top.Index, top.Length).Insert(top.Index, "SELECT ").TrimEnd() + " LIMIT " + top.Groups[1].Value : statement;
            }));
        }

        /// <summary>
        /// A table-valued function's call stands as its query, with the arguments in place of the parameters its
        /// script names on its first line (-- params: @a, @b).
        /// </summary>
        private static string CallFunction(Match call)
        {
            string body = RuntimeDatabase.ReadScript(call.Groups[1].Value);
            if (body == null)
            {
                return call.Value;
            }

            string[] lines = body.Split('\n');
            string[] parameters = Regex.Matches(lines[0], @"@\w+").Cast<Match>().Select(m => m.Value).ToArray();
            string[] arguments = call.Groups[2].Value.Split(',').Select(a => a.Trim()).ToArray();
            body = string.Join("\n", lines.Skip(1)).Trim().TrimEnd(';');
            for (int i = 0; i < parameters.Length && i < arguments.Length; i++)
            {
                body = Regex.Replace(body, parameters[i] + @"\b", arguments[i]);
            }

            return "(" + body + ")";
        }
    }
}
