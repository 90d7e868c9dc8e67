// Stand-in for the maker's SQL library (SqlLib, SQLLibConnectionSettings): runs statements through
// System.Data.SqlClient, or through Npgsql for a PostgreSQL connection string ("Host=…"), and builds
// CREATE TABLE statements and empty DataTables from a reader's schema table. Not the maker's code.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Npgsql;

namespace GalteZa.Common
{
    public class SQLLibConnectionSettings
    {
        public string Server_Address { get; set; } = "";

        public string Database_Name { get; set; } = "";

        public string User_Name { get; set; } = "";

        public string User_Password { get; set; } = "";

        public string ToConnectionString()
        {
            return new SqlConnectionStringBuilder
            {
                DataSource = Server_Address,
                InitialCatalog = Database_Name,
                UserID = User_Name,
                Password = User_Password,
            }.ConnectionString;
        }
    }

    public class SqlLib
    {
        private static readonly string[] SizedTypes = { "nvarchar", "varchar", "nchar", "char", "varbinary", "binary" };

        private SQLLibConnectionSettings _settings;

        public SqlLib()
        {
        }

        public SqlLib(DLLogger logger)
        {
            LoggerObject = logger;
        }

        public DLLogger LoggerObject { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>Setting it sets ConnectionString; null leaves ConnectionString as it is.</summary>
        public SQLLibConnectionSettings Settings
        {
            get => _settings;
            set
            {
                _settings = value;
                if (value != null)
                {
                    ConnectionString = value.ToConnectionString();
                }
            }
        }

        private bool IsPostgreSql => ConnectionString != null && ConnectionString.IndexOf("Host=", StringComparison.OrdinalIgnoreCase) >= 0;

        private DbConnection OpenConnection()
        {
            DbConnection connection = IsPostgreSql ? new NpgsqlConnection(ConnectionString) : (DbConnection)new SqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        public SqlDataReader OpenDataReader(string sql)
        {
            var connection = new SqlConnection(ConnectionString);
            connection.Open();
            return new SqlCommand(sql, connection).ExecuteReader(CommandBehavior.CloseConnection);
        }

        public DataTable OpenDataTable(string sql)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    var table = new DataTable();
                    table.Load(reader);
                    return table;
                }
            }
        }

        /// <summary>Runs a statement; with ignoreErrors a failure is logged and gives -1.</summary>
        public int ExecuteCommand(string sql, bool ignoreErrors)
        {
            try
            {
                using (var connection = OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception e) when (ignoreErrors)
            {
                LoggerObject?.Write(e.Message, "ExecuteCommand", DLLogger.LogSeverity_Enum.Error);
                return -1;
            }
        }

        public bool ObjectExists(string name)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand("SELECT OBJECT_ID(@name)", connection))
            {
                command.Parameters.AddWithValue("@name", name);
                connection.Open();
                var id = command.ExecuteScalar();
                return id != null && id != DBNull.Value;
            }
        }

        public DateTime GetServerTime()
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand("SELECT GETDATE()", connection))
            {
                connection.Open();
                return (DateTime)command.ExecuteScalar();
            }
        }

        public List<string> GetDataTableColumnTypes(DataTable schemaTable, bool skipHiddenColumns)
        {
            return Columns(schemaTable, skipHiddenColumns).Select(c => c["DataTypeName"].ToString()).ToList();
        }

        /// <summary>
        /// "CREATE TABLE [tableName] (" then each column with its SQL type, size and, with
        /// includeNullability, NULL / NOT NULL; autoCreatePrimaryKey makes the schema's key columns the
        /// primary key, avoidDuplicateColumnNames numbers repeated names.
        /// </summary>
        public string ShowCreateTableSQLSyntaxFromDataTable(DataTable schemaTable, bool skipHiddenColumns, string tableName, bool includeIdentity, bool oneColumnPerLine, bool includeNullability, bool autoCreatePrimaryKey, bool avoidDuplicateColumnNames)
        {
            var separator = oneColumnPerLine ? ",\n" : ", ";
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var columns = new List<string>();
            var keys = new List<string>();
            foreach (var column in Columns(schemaTable, skipHiddenColumns))
            {
                var name = column["ColumnName"].ToString();
                for (var number = 2; avoidDuplicateColumnNames && !names.Add(name); number++)
                {
                    name = column["ColumnName"] + "_" + number;
                }

                var type = column["DataTypeName"].ToString().ToLower();
                var size = Convert.ToInt32(column["ColumnSize"]);
                if (SizedTypes.Contains(type))
                {
                    type += size <= 0 || size > 8000 ? "(max)" : "(" + size + ")";
                }
                else if (type == "decimal" || type == "numeric")
                {
                    type += "(" + column["NumericPrecision"] + "," + column["NumericScale"] + ")";
                }

                var definition = "[" + name.Replace("]", "]]") + "] " + type;
                if (includeIdentity && column.Table.Columns.Contains("IsIdentity") && true.Equals(column["IsIdentity"]))
                {
                    definition += " IDENTITY";
                }

                if (includeNullability)
                {
                    definition += true.Equals(column["AllowDBNull"]) ? " NULL" : " NOT NULL";
                }

                if (autoCreatePrimaryKey && true.Equals(column["IsKey"]))
                {
                    keys.Add("[" + name.Replace("]", "]]") + "]");
                }

                columns.Add(definition);
            }

            if (keys.Any())
            {
                columns.Add("PRIMARY KEY (" + string.Join(", ", keys) + ")");
            }

            return new StringBuilder("CREATE TABLE [" + tableName + "] (").Append(string.Join(separator, columns)).Append(")").ToString();
        }

        /// <summary>An empty DataTable with a column of the schema's .NET type for each schema row.</summary>
        public DataTable ConvertSchemaTableToDataTable(DataTable schemaTable, bool skipHiddenColumns)
        {
            var table = new DataTable();
            foreach (var column in Columns(schemaTable, skipHiddenColumns))
            {
                var type = column["DataType"] as Type ?? Type.GetType(column["DataType"].ToString(), true);
                table.Columns.Add(column["ColumnName"].ToString(), type).AllowDBNull = !false.Equals(column["AllowDBNull"]);
            }

            return table;
        }

        private static IEnumerable<DataRow> Columns(DataTable schemaTable, bool skipHiddenColumns)
        {
            return schemaTable.Rows.Cast<DataRow>()
                .Where(c => !(skipHiddenColumns && schemaTable.Columns.Contains("IsHidden") && true.Equals(c["IsHidden"])));
        }
    }
}
