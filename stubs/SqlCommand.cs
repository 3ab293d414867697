// Stand-in for the maker's Scientia.Data.SqlClient.SqlCommand. The data layer builds its command as
// for SQL Server, on an inner System.Data.SqlClient.SqlCommand; this class runs it on PostgreSQL
// through Npgsql, with the connection string "BelsaTix" of the configuration. A stored procedure P
// runs as the function dbo.P, its input parameters passed by name; an output parameter takes the
// value of the result column of the same name. T-SQL text is turned into PostgreSQL before it runs.
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using SqlParameter = System.Data.SqlClient.SqlParameter;

namespace Scientia.Data.SqlClient
{
    public class SqlCommand : IDisposable
    {
        private NpgsqlConnection connection;
        private NpgsqlTransaction transaction;

        public SqlCommand() { }

        public SqlCommand(string commandText, CommandType commandType)
        {
            CommandText = commandText;
            CommandType = commandType;
        }

        public System.Data.SqlClient.SqlCommand Command { get; } = new System.Data.SqlClient.SqlCommand();

        public string CommandText { get => Command.CommandText; set => Command.CommandText = value; }

        public CommandType CommandType { get => Command.CommandType; set => Command.CommandType = value; }

        public System.Data.SqlClient.SqlParameterCollection Parameters => Command.Parameters;

        public void BeginTransaction(IsolationLevel isolationLevel)
        {
            connection = Open();
            transaction = connection.BeginTransaction(isolationLevel);
        }

        public void Commit() => transaction.Commit();

        public void Rollback() => transaction?.Rollback();

        public DataSet ExecuteDataSet() => Run();

        public DataTable ExecuteDataTable()
        {
            DataSet ds = Run();
            if (ds.Tables.Count == 0)
                return new DataTable();
            // The table is handed on alone, so that the caller can put it in a DataSet of its own.
            DataTable table = ds.Tables[0];
            ds.Tables.Remove(table);
            table.TableName = string.Empty;
            return table;
        }

        public DataRow ExecuteDataRow()
        {
            DataTable table = ExecuteDataTable();
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        public string ExecuteString()
        {
            DataRow row = ExecuteDataRow();
            return row == null || row.IsNull(0) ? null : row[0].ToString();
        }

        /// <summary>The first column of the first row: the function's result stands for the procedure's RETURN value.</summary>
        public int ExecuteReturnInt32()
        {
            DataRow row = ExecuteDataRow();
            return row == null || row.IsNull(0) ? 0 : Convert.ToInt32(row[0]);
        }

        public string[] ExecuteArrayString() => ExecuteDataTable().Rows.Cast<DataRow>().Select(r => r.IsNull(0) ? null : r[0].ToString()).ToArray();

        public void ExecuteNonQuery() => Run();

        public static IDataReader ExecuteReader(string commandText, CommandType commandType) => ExecuteDataTable(commandText, commandType).CreateDataReader();

        public static DataTable ExecuteDataTable(string commandText, CommandType commandType)
        {
            using (SqlCommand command = new SqlCommand(commandText, commandType))
                return command.ExecuteDataTable();
        }

        public void Dispose()
        {
            transaction?.Dispose();
            connection?.Dispose();
            Command.Dispose();
        }

        private static NpgsqlConnection Open()
        {
            NpgsqlConnection conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["BelsaTix"].ConnectionString);
            conn.Open();
            return conn;
        }

        private static string Name(SqlParameter p) => p.ParameterName.TrimStart('@');

        private DataSet Run()
        {
            List<SqlParameter> inputs = Parameters.Cast<SqlParameter>().Where(p => p.Direction != ParameterDirection.Output).ToList();
            NpgsqlConnection conn = connection ?? Open();
            try
            {
                using (NpgsqlCommand pg = new NpgsqlCommand(null, conn, transaction))
                {
                    pg.CommandTimeout = Command.CommandTimeout;
                    pg.CommandText = CommandType == CommandType.StoredProcedure
                        ? "SELECT * FROM dbo." + CommandText + "(" + string.Join(", ", inputs.Select(p => Name(p) + " => @" + Name(p))) + ")"
                        : Translate(CommandText);
                    foreach (SqlParameter p in inputs)
                        pg.Parameters.Add(ToNpgsql(p));

                    // A name that PostgreSQL folded to lower case gets back its spelling in the command text.
                    Dictionary<string, string> spelling = new Dictionary<string, string>();
                    foreach (Match word in Regex.Matches(CommandText, @"\w+"))
                        if (!spelling.ContainsKey(word.Value.ToLowerInvariant()))
                            spelling.Add(word.Value.ToLowerInvariant(), word.Value);

                    DataSet ds = new DataSet();
                    using (NpgsqlDataReader reader = pg.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                ds.Tables.Add(Read(reader, spelling));
                        } while (reader.NextResult());
                    }

                    foreach (SqlParameter p in Parameters)
                        if (p.Direction != ParameterDirection.Input && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Columns.Contains(Name(p)))
                            p.Value = ds.Tables[0].Rows[0][Name(p)];
                    return ds;
                }
            }
            finally
            {
                if (conn != connection)
                    conn.Dispose();
            }
        }

        private static readonly Dictionary<SqlDbType, Tuple<NpgsqlDbType, Type>> Types = new Dictionary<SqlDbType, Tuple<NpgsqlDbType, Type>>
        {
            { SqlDbType.VarChar, Tuple.Create(NpgsqlDbType.Varchar, typeof(string)) },
            { SqlDbType.NVarChar, Tuple.Create(NpgsqlDbType.Varchar, typeof(string)) },
            { SqlDbType.Char, Tuple.Create(NpgsqlDbType.Varchar, typeof(string)) },
            { SqlDbType.NChar, Tuple.Create(NpgsqlDbType.Varchar, typeof(string)) },
            { SqlDbType.Text, Tuple.Create(NpgsqlDbType.Text, typeof(string)) },
            { SqlDbType.NText, Tuple.Create(NpgsqlDbType.Text, typeof(string)) },
            { SqlDbType.TinyInt, Tuple.Create(NpgsqlDbType.Smallint, typeof(short)) },
            { SqlDbType.SmallInt, Tuple.Create(NpgsqlDbType.Smallint, typeof(short)) },
            { SqlDbType.Int, Tuple.Create(NpgsqlDbType.Integer, typeof(int)) },
            { SqlDbType.BigInt, Tuple.Create(NpgsqlDbType.Bigint, typeof(long)) },
            { SqlDbType.Bit, Tuple.Create(NpgsqlDbType.Boolean, typeof(bool)) },
            { SqlDbType.Decimal, Tuple.Create(NpgsqlDbType.Numeric, typeof(decimal)) },
            { SqlDbType.Money, Tuple.Create(NpgsqlDbType.Numeric, typeof(decimal)) },
            { SqlDbType.DateTime, Tuple.Create(NpgsqlDbType.Timestamp, typeof(DateTime)) },
            { SqlDbType.UniqueIdentifier, Tuple.Create(NpgsqlDbType.Uuid, typeof(Guid)) },
            { SqlDbType.VarBinary, Tuple.Create(NpgsqlDbType.Bytea, typeof(byte[])) },
        };

        private static NpgsqlParameter ToNpgsql(SqlParameter p)
        {
            Tuple<NpgsqlDbType, Type> type = Types[p.SqlDbType];
            object value = p.Value == null || p.Value == DBNull.Value ? DBNull.Value
                : type.Item2 == typeof(Guid) && p.Value is string s ? new Guid(s)
                : Convert.ChangeType(p.Value, type.Item2);
            return new NpgsqlParameter(Name(p), type.Item1) { Value = value };
        }

        /// <summary>
        /// Reads one result into a table, with the types that SQL Server gives this code: smallint
        /// (tinyint there) as byte and bigint (COUNT) as int.
        /// </summary>
        private static DataTable Read(NpgsqlDataReader reader, Dictionary<string, string> spelling)
        {
            DataTable table = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                Type type = reader.GetFieldType(i);
                type = type == typeof(short) ? typeof(byte) : type == typeof(long) ? typeof(int) : type;
                string name = reader.GetName(i);
                table.Columns.Add(spelling.TryGetValue(name, out string spelled) ? spelled : name, type);
            }
            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                for (int i = 0; i < values.Length; i++)
                    values[i] = reader.IsDBNull(i) ? DBNull.Value : Convert.ChangeType(reader.GetValue(i), table.Columns[i].DataType);
                table.Rows.Add(values);
            }
            return table;
        }

        /// <summary>
        /// Turns the T-SQL idioms of this code into PostgreSQL, outside string literals.
        /// </summary>
        private static string Translate(string sql)
        {
            string[] parts = Regex.Split(sql.Trim().TrimStart(';'), "('(?:[^']|'')*')");
            for (int i = 0; i < parts.Length; i += 2)
            {
                string part = parts[i];
                // [name] after ']', ')' or AS is an alias and keeps its case; any other is a table or column name.
                part = Regex.Replace(part, @"(?<=(?:\]|\)|\bAS)\s*)\[([^\]]+)\]", m => "\"" + m.Groups[1].Value + "\"", RegexOptions.IgnoreCase);
                part = Regex.Replace(part, @"\[([^\]]+)\]", m => "\"" + m.Groups[1].Value.ToLowerInvariant() + "\"");
                part = Regex.Replace(part, @"\bnvarchar\b", "varchar", RegexOptions.IgnoreCase);
                part = Regex.Replace(part, @"CONVERT\(\s*VARCHAR(?:\(\d+\))?\s*,\s*([^,()]+?)\s*,\s*(103|108)\s*\)",
                    m => "to_char(" + m.Groups[1].Value + ", '" + (m.Groups[2].Value == "103" ? "DD/MM/YYYY" : "HH24:MI:SS") + "')", RegexOptions.IgnoreCase);
                part = Regex.Replace(part, @"\bLIKE\b", "ILIKE", RegexOptions.IgnoreCase);
                part = part.Replace("+", "||");
                // A SELECT that follows a word or a literal starts a new statement.
                part = Regex.Replace(part, @"(?<=(?:\w|^)\s*)(?<!\b(?:UNION|ALL)\s*)(?=\bSELECT\b)", ";", RegexOptions.IgnoreCase);
                parts[i] = part;
            }
            return string.Concat(parts).TrimStart(';');
        }
    }
}
