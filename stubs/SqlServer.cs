// Stand-in for SQL Server: each database (Initial catalog) is a SQLite file in the data folder it is
// given. ILVSLib.Datastores reaches the files directly; System.Data.SqlClient reaches them through the
// endpoint on 127.0.0.1, which speaks the part of TDS that it uses (shared/TDS.md). Both paths run
// T-SQL through Translate and Execute.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlServer
    {
        static readonly Dictionary<string, SqlServer> running = new Dictionary<string, SqlServer>();
        readonly TcpListener listener;
        public string DataFolder { get; private set; }
        /// <summary>The Data Source that reaches this server.</summary>
        public string Address { get; private set; }

        SqlServer(string dataFolder, int port)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Address = "127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Starts a server on the data folder, on the port given or a free one.</summary>
        public static SqlServer Start(string dataFolder, int port = 0)
        {
            RegisterFunctions();
            var server = new SqlServer(dataFolder, port);
            lock (running)
                running[server.Address] = server;
            return server;
        }

        /// <summary>The file of a database on the server at the Data Source.</summary>
        public static string FileOf(string dataSource, string database)
        {
            SqlServer server;
            lock (running)
                if (!running.TryGetValue(dataSource.Trim(), out server))
                    throw new InvalidOperationException("No SQL Server is running at " + dataSource);
            return Path.Combine(server.DataFolder, database + ".sqlite");
        }

        public static SqliteConnection Open(string file)
        {
            var connection = new SqliteConnection("Data Source=" + file + ";BinaryGUID=False");
            connection.Open();
            return connection;
        }

        #region T-SQL
        static readonly string[,] rules =
        {
            { @"\[?dbo\]?\.", "" },
            { @"\bN'", "'" },
            { @"\(max\)", "" },
            { @"\bNONCLUSTERED\b", "" },
            { @"ALTER\s+TABLE\s+(\S+)\s+ADD\s+CONSTRAINT\s+(\S+)\s+UNIQUE\s*\(", "CREATE UNIQUE INDEX $2 ON $1 (" },
            { @"\bGETDATE\s*\(\)", "datetime('now','localtime')" },
            { @"\bISNULL\s*\(", "ifnull(" },
            { @"\bDATEDIFF\s*\(\s*MINUTE\s*,", "DATEDIFFMINUTE(" },
            { @"\bsysobjects\b", "sqlite_master" },
            { @"\bid\s*=\s*OBJECT_ID\s*\(\s*'\[?(\w+)\]?'\s*\)", "name = '$1'" },
        };

        /// <summary>Rewrites what the code and the scripts send and SQLite lacks.</summary>
        public static string Translate(string sql)
        {
            for (int i = 0; i < rules.GetLength(0); i++)
                sql = Regex.Replace(sql, rules[i, 0], rules[i, 1], RegexOptions.IgnoreCase);
            return sql;
        }

        public static SqliteCommand Command(SqliteConnection connection, SqliteTransaction txn, string sql)
        {
            return new SqliteCommand(Translate(sql), connection, txn);
        }

        /// <summary>Runs one T-SQL statement (IF [NOT] EXISTS (...) statement included); returns the rows affected.</summary>
        public static int Execute(SqliteConnection connection, SqliteTransaction txn, string sql)
        {
            return Run(connection, txn, Translate(sql));
        }

        static int Run(SqliteConnection connection, SqliteTransaction txn, string sql)
        {
            Match alter = Regex.Match(sql, @"^\s*ALTER\s+TABLE\s+\[?(\w+)\]?\s+ALTER\s+COLUMN\s+\[?(\w+)\]?\s+(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (alter.Success)
                return AlterColumn(connection, txn, alter.Groups[1].Value, alter.Groups[2].Value, alter.Groups[3].Value);
            Match m = Regex.Match(sql, @"^\s*IF\s+(NOT\s+)?EXISTS\s*\(", RegexOptions.IgnoreCase);
            if (!m.Success)
                using (var cmd = new SqliteCommand(sql, connection, txn))
                    return cmd.ExecuteNonQuery();
            int end = m.Length;
            for (int depth = 1; depth > 0; end++)
                depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
            using (var cmd = new SqliteCommand("SELECT EXISTS(" + sql.Substring(m.Length, end - 1 - m.Length) + ")", connection, txn))
                if ((Convert.ToInt64(cmd.ExecuteScalar()) != 0) == m.Groups[1].Success)
                    return 0;
            return Run(connection, txn, sql.Substring(end));
        }

        /// <summary>SQLite keeps any value in any column: altering a column changes only its declaration.</summary>
        static int AlterColumn(SqliteConnection connection, SqliteTransaction txn, string table, string column, string definition)
        {
            // No stored value is converted or checked against the new definition, unlike SQL
            // Server, which converts the existing values and fails when one does not fit.
            using (var cmd = new SqliteCommand("Select sql From sqlite_master Where type = 'table' and name = @table", connection, txn))
            {
                cmd.Parameters.AddWithValue("@table", table);
                string create = Regex.Replace((string)cmd.ExecuteScalar(), @"(?<=[(,]\s*)(\[?" + Regex.Escape(column) + @"\]?)\s+[^,\r\n]*", "$1 " + definition, RegexOptions.IgnoreCase);
                cmd.CommandText = "PRAGMA schema_version";
                long version = Convert.ToInt64(cmd.ExecuteScalar());
                cmd.CommandText = "PRAGMA writable_schema = ON; Update sqlite_master Set sql = @sql Where type = 'table' and name = @table; PRAGMA schema_version = " + (version + 1) + "; PRAGMA writable_schema = OFF";
                cmd.Parameters.AddWithValue("@sql", create);
                return cmd.ExecuteNonQuery();
            }
        }

        static bool registered;
        static void RegisterFunctions()
        {
            if (registered)
                return;
            SqliteFunction.RegisterFunction(typeof(NewId));
            SqliteFunction.RegisterFunction(typeof(CharIndex));
            SqliteFunction.RegisterFunction(typeof(DateDiffMinute));
            registered = true;
        }

        /// <summary>
        /// NEWID gives a text GUID here, while SQL Server's NEWID gives a uniqueidentifier value.
        /// </summary>
        [SqliteFunction(Name = "NEWID", Arguments = 0, FuncType = FunctionType.Scalar)]
        class NewId : SqliteFunction
        {
            public override object Invoke(object[] args) { return Guid.NewGuid().ToString(); }
        }

        /// <summary>
        /// CHARINDEX takes exactly two arguments and compares ordinally, so case always matters;
        /// SQL Server also accepts a starting position and compares by collation.
        /// </summary>
        [SqliteFunction(Name = "CHARINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
        class CharIndex : SqliteFunction
        {
            public override object Invoke(object[] args) { return Convert.ToString(args[1]).IndexOf(Convert.ToString(args[0]), StringComparison.Ordinal) + 1; }
        }

        /// <summary>
        /// The result truncates the elapsed minutes, whereas SQL Server's DATEDIFF counts minute
        /// boundaries crossed: from 10:00:59 to 10:01:00 this gives 0 and SQL Server gives 1.
        /// </summary>
        [SqliteFunction(Name = "DATEDIFFMINUTE", Arguments = 2, FuncType = FunctionType.Scalar)]
        class DateDiffMinute : SqliteFunction
        {
            static DateTime Date(object value)
            {
                return value is string ? DateTime.Parse((string)value, CultureInfo.InvariantCulture) : new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(value));
            }
            public override object Invoke(object[] args) { return (long)(Date(args[1]) - Date(args[0])).TotalMinutes; }
        }
        #endregion

        #region TDS
        void Accept()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static byte[] ReadMessage(Stream s, out int type)
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(s, header, 8))
                    return null;
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(s, body, body.Length))
                    return null;
                payload.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return payload.ToArray();
        }

        static bool ReadFully(Stream s, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = s.Read(buffer, read, count - read)) <= 0)
                    return false;
            return true;
        }

        static byte[] BVarChar(string s)
        {
            var bytes = new List<byte> { (byte)s.Length };
            bytes.AddRange(Encoding.Unicode.GetBytes(s));
            return bytes.ToArray();
        }

        static void Token(BinaryWriter w, byte token, params byte[][] parts)
        {
            w.Write(token);
            var body = new List<byte>();
            foreach (byte[] part in parts)
                body.AddRange(part);
            w.Write((ushort)body.Count);
            w.Write(body.ToArray());
        }

        static void Done(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            SqliteTransaction txn = null;
            var descriptor = new byte[] { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
            try
            {
                using (client)
                {
                    Stream s = client.GetStream();
                    int type;
                    for (byte[] p; (p = ReadMessage(s, out type)) != null;)
                    {
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply, Encoding.Unicode);
                        if (type == 0x12)
                        {
                            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
                            byte[][] options = { new byte[] { 14, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
                            int offset = options.Length * 5 + 1;
                            for (int i = 0; i < options.Length; offset += options[i].Length, i++)
                                w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                            w.Write((byte)0xFF);
                            foreach (byte[] option in options)
                                w.Write(option);
                        }
                        else if (type == 0x10)
                        {
                            // Only the database name is read from the login packet; the user name
                            // and password are never checked, unlike SQL Server, which refuses a
                            // login whose credentials fail.
                            string database = Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 68), BitConverter.ToUInt16(p, 70) * 2);
                            db = Open(FileOf(Address, database));
                            Token(w, 0xE3, new byte[] { 1 }, BVarChar(database), BVarChar(database));
                            Token(w, 0xE3, new byte[] { 4 }, BVarChar("4096"), BVarChar("4096"));
                            Token(w, 0xAD, new byte[] { 1, 0x74, 0, 0, 4 }, BVarChar("SQL Server stand-in"), new byte[] { 14, 0, 0, 0 });
                            Done(w, 0, 0);
                        }
                        else if (type == 0x01)
                        {
                            int headers = BitConverter.ToInt32(p, 0);
                            try
                            {
                                // The statement is run for its affected-row count alone, so a
                                // SELECT sent this way returns no rows, unlike SQL Server, which
                                // sends back its result set.
                                Done(w, 0x10, Execute(db, txn, Encoding.Unicode.GetString(p, headers, p.Length - headers)));
                            }
                            catch (Exception e)
                            {
                                // Every failure goes back with the same fixed error number, state
                                // and class, whatever went wrong, unlike SQL Server, which sends
                                // each error's own number.
                                var message = new List<byte>(BitConverter.GetBytes((ushort)e.Message.Length));
                                message.AddRange(Encoding.Unicode.GetBytes(e.Message));
                                Token(w, 0xAA, BitConverter.GetBytes(50000), new byte[] { 1, 16 }, message.ToArray(), BVarChar("stand-in"), BVarChar(""), BitConverter.GetBytes(1));
                                Done(w, 0x02, 0);
                            }
                        }
                        else if (type == 0x0E)
                        {
                            int request = BitConverter.ToUInt16(p, BitConverter.ToInt32(p, 0));
                            if (request == 5)
                            {
                                txn = db.BeginTransaction();
                                descriptor[1]++;
                                Token(w, 0xE3, new byte[] { 8 }, descriptor, new byte[] { 0 });
                            }
                            else
                            {
                                if (request == 7)
                                    txn.Commit();
                                else
                                    txn.Rollback();
                                txn = null;
                                Token(w, 0xE3, new byte[] { (byte)(request == 7 ? 9 : 10), 0 }, descriptor);
                            }
                            Done(w, 0, 0);
                        }
                        w.Flush();
                        byte[] body = reply.ToArray();
                        int length = body.Length + 8;
                        s.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
                        s.Write(body, 0, body.Length);
                    }
                }
            }
            catch (Exception)
            {
                // the session ends: the client sees its connection closed
            }
            finally
            {
                if (txn != null)
                    txn.Rollback();
                if (db != null)
                    db.Dispose();
            }
        }
        #endregion
    }
}
