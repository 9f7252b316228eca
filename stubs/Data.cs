// Stand-in for the host platform (BOS): SQL access on the SQLite file named by Context.DBId.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        private static readonly Dictionary<string, SqliteConnection> connections = new Dictionary<string, SqliteConnection>();

        static DBUtils()
        {
            SqliteFunction.RegisterFunction(typeof(KdAdd));
        }

        internal static SqliteCommand Command(global::Kingdee.BOS.Context ctx, string sql, IEnumerable<SqlParam> paramList)
        {
            SqliteConnection connection;
            lock (connections)
            {
                if (!connections.TryGetValue(ctx.DBId, out connection))
                {
                    connection = new SqliteConnection("Data Source=" + ctx.DBId);
                    connection.Open();
                    connections[ctx.DBId] = connection;
                }
            }
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = KDTransactionScope.Enlist(connection);
            foreach (SqlParam param in paramList ?? Enumerable.Empty<SqlParam>())
            {
                if (sql.IndexOf(param.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    command.Parameters.Add(new SqliteParameter(param.Name, ToDbValue(param.Value, param.IsTable)));
                }
            }
            return command;
        }

        /// <summary>
        /// Makes a new database file from the schema files in the Sql folders beside the assemblies,
        /// then runs the given scripts.
        /// </summary>
        public static void CreateDatabase(string dbId, params string[] scriptFiles)
        {
            IEnumerable<string> schemas = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != "")
                .Select(a => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(a.Location), "Sql")).Distinct()
                .Where(System.IO.Directory.Exists).SelectMany(dir => System.IO.Directory.GetFiles(dir, "*.sql")).OrderBy(f => f);
            foreach (string file in schemas.Concat(scriptFiles))
            {
                using (SqliteCommand command = Command(new global::Kingdee.BOS.Context { DBId = dbId }, System.IO.File.ReadAllText(file), null))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Closes the connection of a database file, so that the file can be removed.</summary>
        public static void Close(string dbId)
        {
            lock (connections)
            {
                SqliteConnection connection;
                if (connections.TryGetValue(dbId, out connection))
                {
                    connection.Dispose();
                    connections.Remove(dbId);
                }
            }
        }

        private static object ToDbValue(object value, bool isTable)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is DateTime)
            {
                // Dates are sent as text to the whole second, so milliseconds are dropped, unlike
                // the typed DateTime parameter the platform sends to its databases.
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            if (isTable && value is IEnumerable && !(value is string))
            {
                // An array goes to fn_StrSplit as a JSON list, read back with json_each.
                return "[" + string.Join(",", ((IEnumerable)value).Cast<object>().Select(JsonItem)) + "]";
            }
            return value;
        }

        private static string JsonItem(object item)
        {
            if (item is int || item is long || item is short)
            {
                return item.ToString();
            }
            return "\"" + Convert.ToString(item).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static T Run<T>(global::Kingdee.BOS.Context ctx, string sql, IEnumerable<SqlParam> paramList, Func<SqliteCommand, T> action)
        {
            Match ifExists = Regex.Match(sql, @"^\s*IF\s+(NOT\s+)?EXISTS\s*\(", RegexOptions.IgnoreCase);
            if (ifExists.Success)
            {
                int open = ifExists.Index + ifExists.Length - 1;
                int close = SqlDialect.ClosingParen(sql, open);
                string query = sql.Substring(open + 1, close - open - 1);
                string[] branches = Regex.Split(sql.Substring(close + 1), @"\bELSE\b", RegexOptions.IgnoreCase);
                bool exists = Convert.ToInt64(Run(ctx, "SELECT EXISTS(" + query + ")", paramList, c => c.ExecuteScalar())) == 1;
                bool first = exists != ifExists.Groups[1].Success;
                string chosen = first ? branches[0] : (branches.Length > 1 ? branches[1] : "");
                return string.IsNullOrWhiteSpace(chosen) ? default(T) : Run(ctx, chosen, paramList, action);
            }
            using (SqliteCommand command = Command(ctx, SqlDialect.Translate(sql), paramList))
            {
                return action(command);
            }
        }

        public static int Execute(global::Kingdee.BOS.Context ctx, string sql, List<SqlParam> paramList = null)
        {
            return Run(ctx, sql, paramList, c => c.ExecuteNonQuery());
        }

        /// <summary>
        /// batchSize is ignored here. Each statement runs on its own through Execute, whereas the
        /// platform groups statements into batches of that size.
        /// </summary>
        public static int ExecuteBatch(global::Kingdee.BOS.Context ctx, List<string> sqlList, int batchSize)
        {
            int rows = 0;
            foreach (string sql in sqlList)
            {
                rows += Execute(ctx, sql);
            }
            return rows;
        }

        public static DataSet ExecuteDataSet(global::Kingdee.BOS.Context ctx, string sql, List<SqlParam> paramList = null)
        {
            return Run(ctx, sql, paramList, c =>
            {
                DataSet set = new DataSet();
                using (IDataReader reader = c.ExecuteReader())
                {
                    // Filled row by row: DataTable.Load would merge rows that share a key column.
                    DataTable table = new DataTable();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Every column is typed object, whereas a DataSet filled by the platform
                        // carries the provider's column types.
                        table.Columns.Add(reader.GetName(i), typeof(object));
                    }
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                    set.Tables.Add(table);
                }
                return set;
            });
        }

        public static IDataReader ExecuteReader(global::Kingdee.BOS.Context ctx, string sql, List<SqlParam> paramList = null)
        {
            return Run(ctx, sql, paramList, c => (IDataReader)c.ExecuteReader());
        }

        public static object ExecuteScalar(global::Kingdee.BOS.Context ctx, string sql, List<SqlParam> paramList)
        {
            return Run(ctx, sql, paramList, c => c.ExecuteScalar());
        }

        public static T ExecuteScalar<T>(global::Kingdee.BOS.Context ctx, string sql, T defaultValue, params SqlParam[] paramList)
        {
            object value = Run(ctx, sql, paramList, c => c.ExecuteScalar());
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// a3, a4 and cmdType are never read in this stub, so every call runs as plain text SQL,
        /// whereas the platform honours CommandType.StoredProcedure.
        /// </summary>
        public static DynamicObjectCollection ExecuteDynamicObject(global::Kingdee.BOS.Context ctx, string sql, object a3 = null, object a4 = null, CommandType cmdType = CommandType.Text, params SqlParam[] paramList)
        {
            return Run(ctx, sql, paramList, c =>
            {
                using (IDataReader reader = c.ExecuteReader())
                {
                    DynamicObjectType type = new DynamicObjectType("QueryResult");
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (!type.Properties.Contains(reader.GetName(i)))
                        {
                            type.RegisterSimpleProperty(reader.GetName(i), typeof(object));
                        }
                    }
                    DynamicObjectCollection rows = new DynamicObjectCollection(type);
                    while (reader.Read())
                    {
                        DynamicObject row = new DynamicObject(type);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                    return rows;
                }
            });
        }
    }

    /// <summary>
    /// The platform takes one SQL dialect from the module and translates it for its database; this
    /// does the same for SQLite, for the constructs the module sends.
    /// </summary>
    internal static class SqlDialect
    {
        private const string Operand = @"(?:@\w+|\d+(?:\.\d+)?|[A-Za-z_]\w*(?:\.\w+)?)";

        public static string Translate(string sql)
        {
            if (sql.TrimStart().StartsWith("/*dialect*/", StringComparison.OrdinalIgnoreCase))
            {
                return sql;
            }
            const RegexOptions ic = RegexOptions.IgnoreCase;
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", ic);
            sql = Regex.Replace(sql, @"\bsysdate\b", "datetime('now','localtime')", ic);
            sql = Regex.Replace(sql, @"\bdelete\s+(?!from\b)(\w+)\s+where\b", "DELETE FROM $1 WHERE", ic);
            sql = Regex.Replace(sql, @"\btable\s*\(\s*fn_StrSplit\s*\(\s*(@\w+)\s*,\s*','\s*,\s*\d+\s*\)\s*\)", "(SELECT value AS FID FROM json_each($1))", ic);
            sql = Regex.Replace(sql,
                @"MERGE\s+INTO\s+(\w+)\s+(\w+)\s+USING\s*\((.*?)\)\s*(\w+)\s+ON\s*\((.*?)\)\s*WHEN\s+MATCHED\s+THEN\s+UPDATE\s+SET\s+(.*?)\s*(;|$)",
                m => string.Format("UPDATE {0} AS {1} SET {2} FROM ({3}) AS {4} WHERE {5};", m.Groups[1].Value, m.Groups[2].Value,
                    Regex.Replace(m.Groups[6].Value, @"\b" + m.Groups[2].Value + @"\.(\w+)\s*=", "$1 =", ic),
                    m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value),
                ic | RegexOptions.Singleline);
            // '+' joins text and adds numbers by the values' types, as SQL Server does; string
            // literals are left alone.
            string[] parts = Regex.Split(sql, @"('(?:[^']|'')*')");
            for (int i = 0; i < parts.Length; i += 2)
            {
                parts[i] = Regex.Replace(parts[i], @"(?<![\w.@])" + Operand + @"(?:\s*\+\s*" + Operand + ")+", m =>
                    Regex.Matches(m.Value, Operand).Cast<Match>().Select(o => o.Value)
                        .Aggregate((left, right) => "kd_add(" + left + "," + right + ")"));
            }
            return string.Concat(parts);
        }

        public static int ClosingParen(string sql, int open)
        {
            int depth = 0;
            for (int i = open; i < sql.Length; i++)
            {
                if (sql[i] == '(') depth++;
                else if (sql[i] == ')' && --depth == 0) return i;
            }
            throw new ArgumentException("Unbalanced parentheses: " + sql);
        }
    }

    [SqliteFunction(Name = "kd_add", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal class KdAdd : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[0] == null || args[0] is DBNull || args[1] == null || args[1] is DBNull)
            {
                return DBNull.Value;
            }
            if (args[0] is string || args[1] is string)
            {
                return Convert.ToString(args[0]) + Convert.ToString(args[1]);
            }
            if (args[0] is double || args[1] is double)
            {
                return Convert.ToDouble(args[0]) + Convert.ToDouble(args[1]);
            }
            return Convert.ToInt64(args[0]) + Convert.ToInt64(args[1]);
        }
    }

    /// <summary>
    /// Nests over the one open connection of each database: the outermost scope commits when it
    /// and every inner scope completed, and rolls back otherwise.
    /// </summary>
    public class KDTransactionScope : IDisposable
    {
        [ThreadStatic]
        private static KDTransactionScope outermost;

        private readonly Dictionary<SqliteConnection, SqliteTransaction> transactions;
        private bool completed;
        private bool disposed;
        private bool failed;

        /// <summary>
        /// The option is ignored: every inner scope joins the outermost one. With
        /// System.Transactions, RequiresNew would open an independent transaction and Suppress
        /// would run outside any transaction.
        /// </summary>
        public KDTransactionScope(TransactionScopeOption option)
        {
            if (outermost == null)
            {
                outermost = this;
                transactions = new Dictionary<SqliteConnection, SqliteTransaction>();
            }
        }

        internal static SqliteTransaction Enlist(SqliteConnection connection)
        {
            if (outermost == null)
            {
                return null;
            }
            SqliteTransaction transaction;
            if (!outermost.transactions.TryGetValue(connection, out transaction))
            {
                transaction = connection.BeginTransaction();
                outermost.transactions[connection] = transaction;
            }
            return transaction;
        }

        public void Complete()
        {
            completed = true;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (outermost != this)
            {
                if (!completed && outermost != null)
                {
                    outermost.failed = true;
                }
                return;
            }
            outermost = null;
            foreach (SqliteTransaction transaction in transactions.Values)
            {
                if (completed && !failed)
                {
                    transaction.Commit();
                }
                else
                {
                    transaction.Rollback();
                }
            }
        }
    }
}

namespace Kingdee.BOS.Core.Util
{
    public static class DBReaderUtils
    {
        public static string GetString(IDataReader reader, string fieldName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    return reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i));
                }
            }
            throw new IndexOutOfRangeException(fieldName);
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class DBServiceHelper
    {
        public static IDataReader ExecuteReader(global::Kingdee.BOS.Context ctx, string sql, List<SqlParam> paramList)
        {
            return Kingdee.BOS.App.Data.DBUtils.ExecuteReader(ctx, sql, paramList);
        }
    }
}
