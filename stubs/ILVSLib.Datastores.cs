// Stand-in for the maker's ILVSLib.Datastores: the data layer, on the SQLite files of the SQL Server
// stand-in (SqlServer.cs) that the connection string's Data Source names.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using SqlServerStandIn;

namespace ILVSLib.Datastores
{
    public enum ConnectionType { SQLServer }

    public delegate void OnRowUpdating(RowUpdatingEventArgs e, object txn);
    public delegate void OnRowUpdated(RowUpdatedEventArgs e, object txn);

    public class DatastoreSpecBase
    {
        /// <summary>The server's address, the Data Source.</summary>
        public string ServerName;
        public string DBName;
    }

    public static class Datastores
    {
        public static Datastore CreateDatastore(string conString, ConnectionType type)
        {
            return new SQLServerDatastore(conString);
        }
    }

    public class SQLServerDatastore : Datastore
    {
        public SQLServerDatastore(string conString) : base(conString) { }

        public static string PrepareConnectionString(DatastoreSpecBase spec)
        {
            return "Data Source=" + spec.ServerName + ";Initial catalog=" + spec.DBName + ";User ID=host;Password=host;Encrypt=false";
        }
    }

    public class Datastore
    {
        SqliteConnection connection;
        DataTable schema;

        public Datastore(string conString) { this.conString = conString; }

        public string conString { get; private set; }

        string FileOf(string database)
        {
            return SqlServer.FileOf(ilLIB.ReadToken("Data Source", conString, ";"), database);
        }

        string Catalog
        {
            get { return ilLIB.ReadToken("Initial catalog", conString, ";"); }
        }

        SqliteConnection Connection
        {
            get { return connection ?? (connection = SqlServer.Open(FileOf(Catalog))); }
        }

        /// <summary>The transaction's connection, or the datastore's own when there is none.</summary>
        SqliteConnection ConnectionOf(SqliteTransaction txn)
        {
            return txn != null ? txn.Connection : Connection;
        }

        SqliteCommand Command(string sql, object txn)
        {
            var t = txn as SqliteTransaction;
            return SqlServer.Command(ConnectionOf(t), t, sql);
        }

        public bool DBExists(string name)
        {
            return File.Exists(FileOf(name));
        }

        public void CreateDB()
        {
            File.Create(FileOf(Catalog)).Dispose();
        }

        public int ExecScript(string script, object txn = null)
        {
            var t = txn as SqliteTransaction;
            return SqlServer.Execute(ConnectionOf(t), t, script);
        }

        static string[] Split(string script, string separator)
        {
            return Regex.Split(script, @"(?<=\s|^)" + Regex.Escape(separator) + @"[ \t]*(?=[\r\n]|$)");
        }

        public void ExecMultipleScripts(string script, object txn = null)
        {
            foreach (string statement in Split(script, "GO"))
                if (statement.Trim() != "")
                    ExecScript(statement, txn);
        }

        /// <summary>The statement of the script (up to endToken) that begins with startToken, white space left out.</summary>
        public string GetScriptPart(string script, string startToken, string endToken)
        {
            foreach (string statement in Split(script, endToken))
                if (Regex.Replace(statement, @"\s", "").StartsWith(startToken, StringComparison.OrdinalIgnoreCase))
                    return statement;
            throw new ArgumentException("The script has no " + startToken);
        }

        public DataTable CreateAndLoadDatatable(string tableName, string sql, object txn = null)
        {
            var dt = new DataTable(tableName);
            FillDataTable(txn, dt, sql);
            return dt;
        }

        /// <summary>Loads the rows of the query; GUIDs stay text.</summary>
        public void FillDataTable(object txn, DataTable dt, string sql)
        {
            using (SqliteCommand cmd = Command(sql, txn))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    Type type = reader.GetFieldType(i);
                    dt.Columns.Add(reader.GetName(i), type == typeof(Guid) ? typeof(string) : type);
                }
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    dt.Rows.Add(values.Select(v => v is Guid ? v.ToString() : v).ToArray());
                }
            }
            dt.AcceptChanges();
        }

        DataTable Schema
        {
            get
            {
                if (schema == null)
                {
                    schema = CreateAndLoadDatatable("Columns", "Select m.name as TABLE_NAME, c.name as COLUMN_NAME, c.type as DATA_TYPE From sqlite_master m, pragma_table_info(m.name) c Where m.type = 'table'");
                    schema.Columns.Add("CHARACTER_MAXIMUM_LENGTH", typeof(int));
                    foreach (DataRow row in schema.Rows)
                    {
                        Match length = Regex.Match(row["DATA_TYPE"].ToString(), @"\((\d+)");
                        if (length.Success)
                            row["CHARACTER_MAXIMUM_LENGTH"] = int.Parse(length.Groups[1].Value);
                    }
                }
                return schema;
            }
        }

        public DataRow Column(string table, string column)
        {
            return Schema.Select(String.Format("TABLE_NAME = '{0}' and COLUMN_NAME = '{1}'", table, column)).FirstOrDefault();
        }

        public bool ColumnExists(string table, string column)
        {
            return Column(table, column) != null;
        }

        public bool TableExists(string table)
        {
            return Schema.Select(String.Format("TABLE_NAME = '{0}'", table)).Length > 0;
        }

        public void ClearSchemaTables()
        {
            schema = null;
        }

        /// <summary>Drops what keeps the field from being dropped: the indexes on it.</summary>
        public void DropFieldConstraint(string table, string field)
        {
            foreach (DataRow index in CreateAndLoadDatatable("Indexes", String.Format("Select l.name From pragma_index_list('{0}') l, pragma_index_info(l.name) i Where i.name = '{1}' and l.origin = 'c'", table, field)).Rows)
                ExecScript("Drop Index [" + index[0] + "]");
        }

        /// <summary>Insert, update and delete statements for the table's columns; updates find the row by the keys' old values.</summary>
        public string[] GetCommands(DataTable dt, string tableName, string keyFields, string notUsed1, string notUsed2)
        {
            string[] columns = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            Func<string, string> where = suffix => String.Join(" and ", keyFields.Split(',').Select(k => k + " = @" + k + suffix));
            return new[]
            {
                String.Format("Insert Into {0} ({1}) Values (@{2})", tableName, String.Join(",", columns), String.Join(",@", columns)),
                String.Format("Update {0} Set {1} Where {2}", tableName, String.Join(", ", columns.Select(c => c + " = @" + c)), where("_OLD")),
                String.Format("Delete From {0} Where {1}", tableName, where(""))
            };
        }

        /// <summary>Writes the table's added, changed and deleted rows with the insert, update and delete commands:
        /// @Col is the row's value, @Col_OLD its original one.</summary>
        public void UpdateDB(DataTable dt, string tableName, string[] commands, object txn = null, OnRowUpdating rowUpdating = null, OnRowUpdated rowUpdated = null)
        {
            SqliteTransaction own = txn == null ? Connection.BeginTransaction() : null;
            var mapping = new DataTableMapping(tableName, dt.TableName);
            try
            {
                foreach (DataRow row in dt.Select(null, null, DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Deleted))
                {
                    StatementType type = row.RowState == DataRowState.Added ? StatementType.Insert : row.RowState == DataRowState.Modified ? StatementType.Update : StatementType.Delete;
                    using (SqliteCommand cmd = Command(commands[(int)type - 1], txn ?? own))
                    {
                        foreach (Match p in Regex.Matches(cmd.CommandText, @"@(\w+?)(_OLD)?\b"))
                            if (!cmd.Parameters.Contains(p.Value))
                                cmd.Parameters.AddWithValue(p.Value, row[p.Groups[1].Value, p.Groups[2].Success || type == StatementType.Delete ? DataRowVersion.Original : DataRowVersion.Current]);
                        if (rowUpdating != null)
                            rowUpdating(new RowUpdatingEventArgs(row, cmd, type, mapping), txn ?? own);
                        cmd.ExecuteNonQuery();
                        if (rowUpdated != null)
                            rowUpdated(new RowUpdatedEventArgs(row, cmd, type, mapping), txn ?? own);
                    }
                }
                if (own != null)
                    own.Commit();
            }
            catch
            {
                if (own != null)
                    own.Rollback();
                throw;
            }
            dt.AcceptChanges();
        }
    }
}
