/*
 * Wraps one session with an IRDB server for .NET and COM callers. A connection string or explicit
 * arguments go through parseConnString into the conn_* fields and then to remoteConnect, which
 * builds an IPClient and marks the session authenticated. Load, reload, execute, cursor and list
 * calls are then forwarded to that IPClient for a database name, with overloads that default to
 * conn_database. Failures come back as out error strings with null, false or -1, and connection
 * problems throw unless suppressExceptions was called first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace irdbProvider.io
{
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    public class irdbcom : IDisposable
    {
        /// <summary>
        /// Created by the constructor and set to null by close().
        /// </summary>
        private InMemoryDatabase db;
        /// <summary>
        /// Non-null only between a successful login and remoteDisconnect. Every forwarding method
        /// checks it together with authenticated.
        /// </summary>
        private IPClient ipclient;
        /// <summary>
        /// Set true on a successful login and not reset afterwards, so after remoteDisconnect only
        /// the null ipclient marks the session as closed.
        /// </summary>
        private bool authenticated;
        /// <summary>
        /// Once set by suppressExceptions, parse and connect failures return false instead of
        /// throwing.
        /// </summary>
        private bool suppressExceptions_flag;
        private bool windowsauth;
        [ComVisible(true)]
        private bool disposed;

        /// <summary>
        /// Connection settings from the last accepted parseConnString. The overloads without a
        /// database name use conn_database.
        /// </summary>
        private string conn_host = "localhost";
        private ushort conn_port = (ushort)DBConfig.DefaultPort;
        private string conn_username = "";
        private string conn_password = "";
        private string conn_database = "";
        private bool conn_autotimeout = true;

        public irdbcom()
        {
            db = new InMemoryDatabase();
        }

        public string getRemoteDatabase()
        {
            return conn_database;
        }

        public string getRemoteHost()
        {
            return conn_host;
        }

        [ComVisible(true)]
        public void suppressExceptions()
        {
            suppressExceptions_flag = true;
        }

        [ComVisible(true)]
        public string test1()
        {
            return "Version 101";
        }

        [ComVisible(true)]
        public void close()
        {
            // Only drops the local database object; the server session stays open until
            // remoteDisconnect.
            db = null;
        }

        public bool parseConnString(string connString)
        {
            string host = "localhost";
            ushort port = (ushort)DBConfig.DefaultPort;
            string password = "";
            string database = "";
            string username = "default";
            bool autotimeout = true;
            bool useWindowsAuth = false;

            // Pairs are split on ';' and then on the first '=', so a value may itself contain '='.
            // Keys are trimmed and lowercased, while values are only trimmed, and parts without
            // '=' are skipped. Later pairs override earlier ones, and irdb and database both set
            // the database.
            string[] parts = connString.Trim().Split(new char[] { ';' });
            foreach (string part in parts)
            {
                if (!part.Contains("="))
                    continue;

                string key = part.Substring(0, part.IndexOf('=')).Trim().ToLower();
                string value = part.Substring(part.IndexOf('=') + 1).Trim();
                if (key.CompareTo("pwd") == 0)
                {
                    password = value;
                }
                else if (key.CompareTo("host") == 0)
                {
                    host = value;
                }
                else if (key.CompareTo("port") == 0)
                {
                    // A non-numeric port makes int.Parse throw. Larger numbers wrap in the ushort
                    // cast, so 70000 becomes 4464.
                    port = (ushort)int.Parse(value);
                }
                else if (key.CompareTo("irdb") == 0)
                {
                    database = value;
                }
                else if (key.CompareTo("database") == 0)
                {
                    database = value;
                }
                else if (key.CompareTo("username") == 0)
                {
                    username = value;
                }
                else if (key.CompareTo("windowsauth") == 0 && value.CompareTo("true") == 0)
                {
                    useWindowsAuth = true;
                }
                else if (key.CompareTo("autotimeout") == 0 && value.CompareTo("false") == 0)
                {
                    autotimeout = false;
                }
            }

            // Settings are committed only when a password is given or Windows authentication is
            // on. Otherwise the earlier conn_* values stay untouched, and the method throws, or
            // returns false when exceptions are suppressed.
            if (password.Length > 0 || useWindowsAuth)
            {
                conn_host = host;
                conn_port = port;
                conn_username = username;
                conn_password = password;
                conn_database = database;
                conn_autotimeout = autotimeout;
                windowsauth = useWindowsAuth;
                return true;
            }

            if (!suppressExceptions_flag)
            {
                throw new Exception("No password was specified in the irdb connection string.");
            }
            return false;
        }

        [ComVisible(true)]
        public bool remoteConnect(string conn_string)
        {
            if (!parseConnString(conn_string))
            {
                if (!suppressExceptions_flag)
                {
                    throw new Exception("Problem parsing connection String.");
                }
                return false;
            }
            return remoteConnect(conn_host, conn_port, conn_username, conn_password, conn_autotimeout, windowsauth);
        }

        [ComVisible(true)]
        public bool remoteConnect(string conn_string, bool autotimeout)
        {
            if (!parseConnString(conn_string))
            {
                if (!suppressExceptions_flag)
                {
                    throw new Exception("Problem parsing connection String.");
                }
                return false;
            }
            // The autotimeout argument applies only when the string contains no autotimeout text
            // at all. A string with autotimeout=true keeps true even when false is passed.
            if (conn_string.ToLower().IndexOf("autotimeout") == -1)
            {
                conn_autotimeout = autotimeout;
            }
            return remoteConnect(conn_host, conn_port, conn_username, conn_password, conn_autotimeout, windowsauth);
        }

        [ComVisible(true)]
        public bool remoteConnect(string host, int port, string username, string password)
        {
            return remoteConnect(host, port, username, password, true, false);
        }

        [ComVisible(true)]
        public bool remoteConnect(string host, int port, string username, string password, bool autotimeout)
        {
            return remoteConnect(host, port, username, password, autotimeout, false);
        }

        [ComVisible(true)]
        public bool remoteConnect(string host, int port, string username, string password, bool autotimeout, bool windowsauth)
        {
            // A second connect while logged in is refused. After remoteDisconnect ipclient is
            // null, so a new connect proceeds.
            if (ipclient != null && authenticated)
            {
                if (!suppressExceptions_flag)
                {
                    throw new Exception("Already Connected. Close Connection first ");
                }
                return false;
            }

            try
            {
                bool loginOk;
                // A failed login clears ipclient and throws inside the try. Bad credentials and
                // other errors therefore all reach the catch, where they are rethrown with the
                // host and port, or turned into false when suppressed.
                ipclient = new IPClient(host, port, username, password, out loginOk, autotimeout, IPClient.defaultReadTimeout, IPClient.defaultWriteTimeout, null, windowsauth);
                if (!loginOk)
                {
                    ipclient = null;
                    throw new Exception("Invalid Username/Password");
                }
            }
            catch (Exception ex)
            {
                if (!suppressExceptions_flag)
                {
                    throw new Exception("Could not Connect to " + host + " on port " + port + ". Details: " + ex.Message);
                }
                return false;
            }

            // authenticated is set only after the IPClient was created and the login succeeded.
            authenticated = true;
            return true;
        }

        [ComVisible(true)]
        public bool remoteLoad(string dbName, out string errors)
        {
            errors = "";
            if (ipclient != null && authenticated)
            {
                bool result = false;
                try
                {
                    // An exception from the server call becomes a false result with a generic
                    // message. Otherwise errors carries what IPClient.load reported.
                    result = ipclient.load(dbName, out errors);
                }
                catch (Exception)
                {
                    result = false;
                    errors = "Error trying to load remote Database " + dbName;
                }
                return result;
            }
            errors = "Not Authenticated or Connected";
            return false;
        }

        [ComVisible(false)]
        public bool remoteLoad(out string errors)
        {
            // Forms without a database name use conn_database and fail without contacting the
            // server when it is empty.
            if (conn_database.Length > 0)
            {
                return remoteLoad(conn_database, out errors);
            }
            errors = "Database connection length is zero. Please specify a value for the database connection string";
            return false;
        }

        [ComVisible(true)]
        public bool remoteReload(string dbName, out string errors)
        {
            errors = "";
            if (ipclient != null && authenticated)
            {
                bool result = false;
                try
                {
                    result = ipclient.reload(dbName, out errors);
                }
                catch (Exception)
                {
                    result = false;
                    errors = "Error trying to load remote Database " + dbName;
                }
                return result;
            }
            errors = "Not Authenticated or Connected";
            return false;
        }

        [ComVisible(false)]
        public int remoteIsLoading(out string errors)
        {
            if (conn_database.Length > 0)
            {
                return remoteIsLoading(conn_database, out errors);
            }
            errors = "Database connection length is zero. Please specify a value for the database connection string";
            return -1;
        }

        [ComVisible(true)]
        public int remoteIsLoading(string dbName, out string errors)
        {
            errors = "";
            if (ipclient == null || !authenticated)
            {
                errors = "Not Authenticated or Connected";
                return -1;
            }
            // A non-negative value from the server is returned as is. A negative value or an
            // exception yields -1 with a message in errors.
            try
            {
                int progress = ipclient.isLoading(dbName);
                if (progress < 0)
                {
                    errors = "Error Communicating with Server";
                    return -1;
                }
                return progress;
            }
            catch (Exception)
            {
                errors = "Error trying to load remote Database " + dbName;
                return -1;
            }
        }

        [ComVisible(false)]
        public bool remoteReload(out string errors)
        {
            if (conn_database.Length > 0)
            {
                return remoteReload(conn_database, out errors);
            }
            errors = "Database connection length is zero. Please specify a value for the database connection string";
            return false;
        }

        [ComVisible(false)]
        public InMemoryTable remoteExecuteIT(string sql, out string errors)
        {
            return remoteExecuteIT(conn_database, sql, out errors);
        }

        [ComVisible(false)]
        public InMemoryTable remoteExecuteIT(string dbName, string sql, out string errors)
        {
            if (ipclient != null && authenticated)
            {
                InMemoryTable table = ipclient.execute(dbName, sql, out errors);
                // A table that comes with a non-empty error string is dropped, so the reason for a
                // null result must be read from errors.
                if (table == null || errors.Length > 0)
                {
                    return null;
                }
                return table;
            }
            errors = "Not Connected";
            return null;
        }

        [ComVisible(false)]
        public InMemoryTable remoteExecuteWithParamsIT(string sql, Dictionary<string, ImpVar> parameters, out string errors)
        {
            return remoteExecuteWithParamsIT(conn_database, sql, parameters, out errors);
        }

        [ComVisible(false)]
        public InMemoryTable remoteExecuteSPWithParamsIT(string spName, Dictionary<string, ImpVar> parameters, out string errors)
        {
            return remoteExecuteSPWithParamsIT(conn_database, spName, parameters, out errors);
        }

        /// <summary>
        /// Same null-on-error rule as remoteExecuteIT, with the parameters passed through to
        /// IPClient.executeWithParams.
        /// </summary>
        [ComVisible(false)]
        public InMemoryTable remoteExecuteWithParamsIT(string dbName, string sql, Dictionary<string, ImpVar> parameters, out string errors)
        {
            if (ipclient != null && authenticated)
            {
                InMemoryTable table = ipclient.executeWithParams(dbName, sql, parameters, out errors);
                if (table == null || errors.Length > 0)
                {
                    return null;
                }
                return table;
            }
            errors = "Not Connected";
            return null;
        }

        /// <summary>
        /// Same contract again, with spName sent in place of SQL text.
        /// </summary>
        [ComVisible(false)]
        public InMemoryTable remoteExecuteSPWithParamsIT(string dbName, string spName, Dictionary<string, ImpVar> parameters, out string errors)
        {
            if (ipclient != null && authenticated)
            {
                InMemoryTable table = ipclient.executeSPWithParams(dbName, spName, parameters, out errors);
                if (table == null || errors.Length > 0)
                {
                    return null;
                }
                return table;
            }
            errors = "Not Connected";
            return null;
        }

        [ComVisible(false)]
        public InMemoryTable remoteCreateCursorIT(string sql, out string cursorName, out string errors)
        {
            return remoteCreateCursorIT(conn_database, sql, out cursorName, out errors);
        }

        [ComVisible(false)]
        public InMemoryTable remoteCreateCursorIT(string dbName, string sql, out string cursorName, out string errors)
        {
            // cursorName is cleared first, so it holds an empty value whenever no cursor was
            // created.
            cursorName = "";
            if (ipclient != null && authenticated)
            {
                InMemoryTable table = ipclient.createCursor(dbName, sql, out cursorName, out errors);
                if (table == null || errors.Length > 0)
                {
                    return null;
                }
                return table;
            }
            errors = "Not Connected";
            return null;
        }

        [ComVisible(false)]
        public InMemoryTable remoteFetchFromCursorIT(string cursorName, int startLimit, int endLimit, out string errors)
        {
            return remoteFetchFromCursorIT(conn_database, cursorName, startLimit, endLimit, out errors);
        }

        [ComVisible(false)]
        public InMemoryTable remoteFetchFromCursorIT(string dbName, string cursorName, int startLimit, int endLimit, out string errors)
        {
            errors = "";
            if (ipclient != null && authenticated)
            {
                // fetchFromCursor gives no error string, so a null table is turned into a message
                // naming the cursor here.
                InMemoryTable table = ipclient.fetchFromCursor(dbName, cursorName, startLimit, endLimit);
                if (table == null)
                {
                    errors = "Could not find fetch from cursor " + cursorName;
                    return null;
                }
                return table;
            }
            errors = "Not Connected";
            return null;
        }

        [ComVisible(false)]
        public bool remoteCloseCursorIT(string cursorName, out string errors)
        {
            return remoteCloseCursorIT(conn_database, cursorName, out errors);
        }

        [ComVisible(false)]
        public bool remoteCloseCursorIT(string dbName, string cursorName, out string errors)
        {
            if (ipclient != null && authenticated)
            {
                // Closing counts as successful only when the server reports true and no error
                // text.
                bool closed = ipclient.closeCursor(dbName, cursorName, out errors);
                if (!closed || errors.Length > 0)
                {
                    return false;
                }
                return true;
            }
            errors = "Not Connected";
            return false;
        }

        [ComVisible(true)]
        public void remoteDisconnect()
        {
            // Any exception from closing the IPClient is swallowed, so disconnecting never throws.
            try
            {
                if (ipclient != null)
                {
                    ipclient.close();
                    ipclient = null;
                }
            }
            catch (Exception)
            {
            }
        }

        [ComVisible(true)]
        public object[] remoteListTables(string dbName)
        {
            // Returns null rather than an error when not connected, as the other list calls do.
            if (ipclient != null && authenticated)
            {
                return ipclient.listTables(dbName);
            }
            return null;
        }

        [ComVisible(true)]
        public bool remoteUnload()
        {
            return remoteUnloadDatabase(conn_database);
        }

        [ComVisible(true)]
        public bool remoteUnloadDatabase(string dbName)
        {
            string errors;
            // Returns false without contacting the server when not connected, and the server's
            // error text is discarded.
            return ipclient != null && authenticated && ipclient.unload(dbName, out errors);
        }

        [ComVisible(true)]
        public object[] remoteListFields(string dbName, string tableName)
        {
            if (ipclient != null && authenticated)
            {
                return ipclient.listFields(dbName, tableName, null);
            }
            return null;
        }

        [ComVisible(false)]
        public object[] remoteListFields(string dbName, string tableName, List<DataTypes> datatypes)
        {
            if (ipclient != null && authenticated)
            {
                return ipclient.listFields(dbName, tableName, datatypes);
            }
            return null;
        }

        [ComVisible(false)]
        public object[] remoteListTables()
        {
            if (ipclient != null && authenticated)
            {
                return ipclient.listTables(conn_database);
            }
            return null;
        }

        [ComVisible(false)]
        public string getCurrentRemoteDatabase()
        {
            return conn_database;
        }

        [ComVisible(true)]
        public object[] remoteListDatabases()
        {
            if (ipclient != null && authenticated)
            {
                return ipclient.listDatabases();
            }
            return null;
        }

        public DBStats[] remoteListDatabasesDetailed()
        {
            if (ipclient != null && authenticated)
            {
                return ipclient.listDatabasesDetailed();
            }
            return null;
        }

        public static void output(string debugStr)
        {
            // Each call overwrites the file with just this string.
            System.IO.StreamWriter writer = new System.IO.StreamWriter("c:\\devuser\\debug.txt");
            writer.WriteLine(debugStr);
            writer.Close();
        }

        /// <summary>
        /// Public disposal passes true so the finalizer is suppressed; the finalizer passes false.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        ~irdbcom()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeat calls do nothing. close and remoteDisconnect run on
            // both paths, and any exception from them is swallowed, so disposal and finalization
            // never throw.
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
            try
            {
                close();
                remoteDisconnect();
            }
            catch (Exception)
            {
            }
            disposed = true;
        }

        public bool isDatabaseSet()
        {
            // IRDBConnection.Open loads a database only when this is true.
            return conn_database != null && conn_database.Length > 0;
        }
    }
}
