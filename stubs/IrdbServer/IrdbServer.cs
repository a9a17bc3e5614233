// Stand-in for the IRDB server, which this project cannot have (see ../../README.md): it runs each
// database's SQL script in SQLite and answers the project's wire protocol with its own io code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using irdbProvider.io;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace IrdbStandIn
{
    public class IrdbServer
    {
        /// <summary>
        /// A client that logged in with auto timeout is dropped after this long without a request.
        /// </summary>
        private const int IdleTimeoutMs = 10 * 60 * 1000;

        /// <summary>
        /// The replies whose ERR carries a message; the others send ERR alone.
        /// </summary>
        private static readonly HashSet<InMemoryProtocol> ErrorsWithMessage = new HashSet<InMemoryProtocol>
        {
            InMemoryProtocol.EXECUTE, InMemoryProtocol.EXECUTE_WITH_PARAMS, InMemoryProtocol.EXECUTE_SP_WITH_PARAMS,
            InMemoryProtocol.CREATE_CURSOR, InMemoryProtocol.CLOSE_CURSOR, InMemoryProtocol.PREPARE_STATEMENT,
            InMemoryProtocol.DROP_STATEMENT, InMemoryProtocol.STATEMENT_EXECUTE,
            InMemoryProtocol.STATEMENT_CREATE_CURSOR, InMemoryProtocol.DELETE_DB
        };

        private class Database
        {
            public SqliteConnection Connection;
            public DateTime LoadedTime;
            public DateTime FileTime;
            public long FileSize;
        }

        private readonly string dataFolder;
        private readonly string username;
        private readonly string password;
        private readonly object sync = new object();
        private readonly Dictionary<string, Database> loaded = new Dictionary<string, Database>();
        private readonly Dictionary<string, ResultTable> cursors = new Dictionary<string, ResultTable>();
        private readonly Dictionary<string, string> statements = new Dictionary<string, string>();
        private readonly InMemoryTable typeNames;
        private int lastName;
        private TcpListener listener;

        public IrdbServer(string dataFolder, string username, string password)
        {
            this.dataFolder = dataFolder;
            this.username = username;
            this.password = password;
            // Also sets up the bit masks with which SerialWriter packs codes.
            typeNames = new InMemoryTable(0);
        }

        /// <summary>
        /// Listens on the loopback address, a thread per client; port 0 takes a free port. Returns
        /// the port.
        /// </summary>
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    BufferedStream stream = new BufferedStream(client.GetStream());
                    BinaryReaderArray reader = new BinaryReaderArray(stream);
                    BinaryWriterArray writer = new BinaryWriterArray(stream);
                    if (!Login(client, reader, writer))
                    {
                        return;
                    }
                    while (reader.ReadUInt16() == InMemoryDBHost.MAGIC_NUM)
                    {
                        InMemoryProtocol request = (InMemoryProtocol)reader.ReadByte();
                        if (request == InMemoryProtocol.QUIT)
                        {
                            return;
                        }
                        MemoryStream reply = new MemoryStream();
                        try
                        {
                            if (!Answer(request, reader, new BinaryWriterArray(reply)))
                            {
                                return;
                            }
                        }
                        catch (Exception e) when (!(e is EndOfStreamException || e.InnerException is SocketException))
                        {
                            reply.SetLength(0);
                            BinaryWriter error = new BinaryWriter(reply);
                            error.Write((byte)InMemoryProtocol.ERR);
                            if (ErrorsWithMessage.Contains(request))
                            {
                                error.Write(e.Message);
                            }
                        }
                        writer.Write(InMemoryDBHost.MAGIC_NUM);
                        writer.Write(reply.GetBuffer(), 0, (int)reply.Length);
                        writer.Flush();
                    }
                }
                catch (Exception)
                {
                    // The client went away or broke the protocol: its socket is closed.
                }
            }
        }

        private bool Login(TcpClient client, BinaryReaderArray reader, BinaryWriterArray writer)
        {
            if (reader.ReadUInt16() != InMemoryDBHost.MAGIC_NUM)
            {
                return false;
            }
            InMemoryProtocol timeout = (InMemoryProtocol)reader.ReadByte();
            string user = reader.ReadString();
            string pwd = reader.ReadString();
            bool ok = (timeout == InMemoryProtocol.AUTH || timeout == InMemoryProtocol.AUTH_NO_TIMEOUT)
                && user == username && pwd == password;
            if (timeout == InMemoryProtocol.AUTH)
            {
                client.ReceiveTimeout = IdleTimeoutMs;
            }
            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)(ok ? InMemoryProtocol.OK : InMemoryProtocol.ERR));
            writer.Flush();
            return ok;
        }

        /// <summary>
        /// Reads the request's fields, then writes OK and its answer; a failure after the fields
        /// are read becomes ERR. An unknown request gives false.
        /// </summary>
        private bool Answer(InMemoryProtocol request, BinaryReaderArray reader, BinaryWriterArray writer)
        {
            switch (request)
            {
                case InMemoryProtocol.LOAD:
                case InMemoryProtocol.RELOAD:
                {
                    string db = reader.ReadString();
                    lock (sync) Load(db, request == InMemoryProtocol.RELOAD);
                    Ok(writer);
                    break;
                }
                case InMemoryProtocol.UNLOAD:
                {
                    string db = reader.ReadString();
                    lock (sync) { Connection(db); Unload(db); }
                    Ok(writer);
                    break;
                }
                case InMemoryProtocol.EXECUTE:
                {
                    string db = reader.ReadString();
                    string sql = reader.ReadString();
                    WriteTable(writer, Query(db, sql));
                    break;
                }
                case InMemoryProtocol.EXECUTE_WITH_PARAMS:
                case InMemoryProtocol.EXECUTE_SP_WITH_PARAMS:
                {
                    string db = reader.ReadString();
                    string text = reader.ReadString();
                    SqliteParameter[] parameters = new SqliteParameter[reader.ReadInt32()];
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        string name = reader.ReadString();
                        ImpVar value = ImpExtensions.Read(reader);
                        parameters[i] = new SqliteParameter(name, value.isNull() ? DBNull.Value : value.getValue());
                    }
                    if (request == InMemoryProtocol.EXECUTE_SP_WITH_PARAMS)
                    {
                        text = File.ReadAllText(Path.Combine(dataFolder, db, text + ".sql"));
                    }
                    WriteTable(writer, Query(db, text, parameters));
                    break;
                }
                case InMemoryProtocol.LIST_TABLES:
                {
                    string db = reader.ReadString();
                    ResultTable tables = Query(db, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name");
                    WriteNames(writer, tables.Rows.Select(row => (string)row[0]).ToArray());
                    break;
                }
                case InMemoryProtocol.LIST_DBS:
                    WriteNames(writer, ScriptNames());
                    break;
                case InMemoryProtocol.LIST_FIELDS:
                {
                    string db = reader.ReadString();
                    string table = reader.ReadString();
                    ResultTable fields = Query(db, "SELECT * FROM \"" + table.Replace("\"", "\"\"") + "\"");
                    Ok(writer);
                    writer.Write(fields.Names.Length);
                    for (int i = 0; i < fields.Names.Length; i++)
                    {
                        InMemoryColumnBase column = fields.Column(i, 0, fields.Rows.Count);
                        writer.Write(fields.Names[i]);
                        writer.Write((byte)typeNames.convertDataTypeToEnum(fields.Types[i]));
                        writer.Write(column.getColumnWidth());
                        writer.Write(column.getPrecision());
                    }
                    break;
                }
                case InMemoryProtocol.ISLOADINGV2:
                {
                    string db = reader.ReadString();
                    Ok(writer);
                    lock (sync) writer.Write((int)(loaded.ContainsKey(db) ? LoadStatus.LOADED : LoadStatus.NOT_LOADED));
                    break;
                }
                case InMemoryProtocol.LIST_DBS_DETAILED:
                    lock (sync) WriteDetails(writer);
                    break;
                case InMemoryProtocol.DELETE_DB:
                {
                    string db = reader.ReadString();
                    lock (sync)
                    {
                        if (!File.Exists(ScriptPath(db)))
                        {
                            throw new FileNotFoundException("Database " + db + " does not exist.");
                        }
                        Unload(db);
                        File.Delete(ScriptPath(db));
                    }
                    Ok(writer);
                    break;
                }
                case InMemoryProtocol.CREATE_CURSOR:
                {
                    string db = reader.ReadString();
                    string sql = reader.ReadString();
                    OpenCursor(writer, Query(db, sql));
                    break;
                }
                case InMemoryProtocol.FETCH_FROM_CURSOR:
                {
                    string db = reader.ReadString();
                    string cursor = reader.ReadString();
                    int start = reader.ReadInt32();
                    int end = reader.ReadInt32();
                    ResultTable table = Named(cursors, db, cursor, "cursor");
                    start = Math.Clamp(start, 0, table.Rows.Count);
                    Ok(writer);
                    table.Write(writer, start, Math.Clamp(end, start, table.Rows.Count), false);
                    break;
                }
                case InMemoryProtocol.CLOSE_CURSOR:
                case InMemoryProtocol.DROP_STATEMENT:
                {
                    string db = reader.ReadString();
                    string name = reader.ReadString();
                    lock (sync)
                    {
                        if (request == InMemoryProtocol.CLOSE_CURSOR)
                        {
                            Named(cursors, db, name, "cursor");
                            cursors.Remove(name);
                        }
                        else
                        {
                            Named(statements, db, name, "statement");
                            statements.Remove(name);
                        }
                    }
                    Ok(writer);
                    break;
                }
                case InMemoryProtocol.PREPARE_STATEMENT:
                {
                    string db = reader.ReadString();
                    string sql = NumberMarks(reader.ReadString());
                    lock (sync)
                    {
                        SqliteConnection connection = Connection(db);
                        if (raw.sqlite3_prepare_v2(connection.Handle, sql, out sqlite3_stmt statement) != raw.SQLITE_OK)
                        {
                            throw new InvalidOperationException(raw.sqlite3_errmsg(connection.Handle).utf8_to_string());
                        }
                        using (statement)
                        {
                            string name = "statement" + ++lastName;
                            statements[name] = sql;
                            string[] names = new string[raw.sqlite3_column_count(statement)];
                            string[] declared = new string[names.Length];
                            for (int i = 0; i < names.Length; i++)
                            {
                                names[i] = raw.sqlite3_column_name(statement, i).utf8_to_string();
                                declared[i] = raw.sqlite3_column_decltype(statement, i).utf8_to_string();
                            }
                            Ok(writer);
                            writer.Write(name);
                            writer.Write(raw.sqlite3_bind_parameter_count(statement));
                            new ResultTable(names, declared).Write(writer, 0, 0, true);
                        }
                    }
                    break;
                }
                case InMemoryProtocol.STATEMENT_EXECUTE:
                case InMemoryProtocol.STATEMENT_CREATE_CURSOR:
                {
                    string db = reader.ReadString();
                    string name = reader.ReadString();
                    SqliteParameter[] parameters = new SqliteParameter[reader.ReadInt32()];
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        parameters[i] = new SqliteParameter("?" + (i + 1), reader.ReadString());
                    }
                    ResultTable table = Query(db, Named(statements, db, name, "statement"), parameters);
                    if (request == InMemoryProtocol.STATEMENT_EXECUTE)
                    {
                        WriteTable(writer, table);
                    }
                    else
                    {
                        OpenCursor(writer, table);
                    }
                    break;
                }
                default:
                    return false;
            }
            return true;
        }

        private static void Ok(BinaryWriterArray writer)
        {
            writer.Write((byte)InMemoryProtocol.OK);
        }

        private static void WriteTable(BinaryWriterArray writer, ResultTable table)
        {
            Ok(writer);
            table.Write(writer, 0, table.Rows.Count, false);
        }

        private static void WriteNames(BinaryWriterArray writer, string[] names)
        {
            Ok(writer);
            writer.Write(names.Length);
            foreach (string name in names)
            {
                writer.Write(name);
            }
        }

        private void OpenCursor(BinaryWriterArray writer, ResultTable table)
        {
            string name;
            lock (sync)
            {
                name = "cursor" + ++lastName;
                cursors[name] = table;
            }
            Ok(writer);
            writer.Write(name);
            table.Write(writer, 0, table.Rows.Count, true);
        }

        /// <summary>
        /// The cursor or statement of that name, on a database that is loaded.
        /// </summary>
        private T Named<T>(Dictionary<string, T> names, string db, string name, string kind)
        {
            lock (sync)
            {
                Connection(db);
                if (!names.TryGetValue(name, out T named))
                {
                    throw new KeyNotFoundException("No " + kind + " named " + name + ".");
                }
                return named;
            }
        }

        /// <summary>
        /// Numbers the ? marks outside quotes (?1, ?2, ...), so that the strings sent bind to them
        /// in order.
        /// </summary>
        private static string NumberMarks(string sql)
        {
            StringBuilder numbered = new StringBuilder();
            char quote = '\0';
            int marks = 0;
            foreach (char c in sql)
            {
                numbered.Append(c);
                if (quote != '\0')
                {
                    quote = c == quote ? '\0' : quote;
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '?')
                {
                    numbered.Append(++marks);
                }
            }
            return numbered.ToString();
        }

        /// <summary>
        /// Every script: its load status, when it was loaded and the script's time and size then,
        /// the database's size in memory, and the script's time and size now.
        /// </summary>
        private void WriteDetails(BinaryWriterArray writer)
        {
            string[] names = ScriptNames();
            Ok(writer);
            writer.Write(names.Length);
            foreach (string name in names)
            {
                FileInfo script = new FileInfo(ScriptPath(name));
                long size = 0;
                if (loaded.TryGetValue(name, out Database database))
                {
                    using SqliteCommand command = database.Connection.CreateCommand();
                    command.CommandText = "SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size()";
                    size = (long)command.ExecuteScalar();
                }
                writer.Write(name);
                writer.Write((int)(database == null ? LoadStatus.NOT_LOADED : LoadStatus.LOADED));
                writer.Write((database == null ? new DateTime() : database.FileTime).ToBinary());
                writer.Write((database == null ? new DateTime() : database.LoadedTime).ToBinary());
                writer.Write(database == null ? 0 : database.FileSize);
                writer.Write(size);
                writer.Write(script.LastWriteTimeUtc.ToBinary());
                writer.Write(script.Length);
            }
        }

        private string ScriptPath(string db)
        {
            return Path.Combine(dataFolder, db + ".sql");
        }

        private string[] ScriptNames()
        {
            return Directory.GetFiles(dataFolder, "*.sql").Select(Path.GetFileNameWithoutExtension).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Runs the database's script into a new in-memory SQLite database; RELOAD replaces a
        /// loaded one, LOAD keeps it.
        /// </summary>
        private void Load(string db, bool reload)
        {
            if (loaded.ContainsKey(db) && !reload)
            {
                return;
            }
            FileInfo script = new FileInfo(ScriptPath(db));
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            try
            {
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = File.ReadAllText(script.FullName);
                command.ExecuteNonQuery();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            Unload(db);
            loaded[db] = new Database { Connection = connection, LoadedTime = DateTime.UtcNow, FileTime = script.LastWriteTimeUtc, FileSize = script.Length };
        }

        private void Unload(string db)
        {
            if (loaded.Remove(db, out Database database))
            {
                database.Connection.Dispose();
            }
        }

        private SqliteConnection Connection(string db)
        {
            if (!loaded.TryGetValue(db, out Database database))
            {
                throw new InvalidOperationException("Database " + db + " is not loaded.");
            }
            return database.Connection;
        }

        private ResultTable Query(string db, string sql, params SqliteParameter[] parameters)
        {
            lock (sync)
            {
                SqliteConnection connection = Connection(db);
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                command.Parameters.AddRange(parameters);
                using SqliteDataReader reader = command.ExecuteReader();
                return ResultTable.Read(reader, connection);
            }
        }
    }
}
