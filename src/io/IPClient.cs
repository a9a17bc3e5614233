/*
 * Opens one TCP connection to the in-memory database server, authenticates on it, and then sends
 * one request at a time over it, each call writing a whole request and reading the whole reply
 * before it returns. Every request and every reply begins with InMemoryDBHost.MAGIC_NUM and a
 * one-byte InMemoryProtocol code; the request then carries its arguments, and an OK reply carries
 * its payload. All constructors end in setupConn, which connects, may fail over to a second host,
 * may wrap the stream in Windows negotiation, and performs the handshake that sets opened and
 * authenticated. Every public operation checks those flags before it writes anything, so the
 * constructor's success flag must be true before calls are useful. The writer and reader share one
 * buffered stream and no lock is taken, so calls on one instance must not overlap; close or
 * Dispose sends QUIT and releases the socket.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;
using System.Data;

namespace irdbProvider.io
{
    /// <summary>
    /// The instance owns the socket and its streams for its whole life. The out success flag
    /// reports only the handshake result: errors from connecting, negotiating or reading the
    /// handshake reply are thrown out of the constructor instead.
    /// </summary>
    public class IPClient : IDisposable
    {
        /// <summary>
        /// Created when the field is initialised so setupConn can connect it at once. The failover
        /// path replaces it with a new TcpClient rather than reusing the one whose Connect failed.
        /// </summary>
        private TcpClient client = new TcpClient();
        /// <summary>
        /// Raw socket stream. Timeouts are set on it, and it is the base of the buffered stream
        /// unless Windows authentication wraps it.
        /// </summary>
        private NetworkStream netStream;
        /// <summary>
        /// Stays null unless windowsAuth is true, in which case it carries all traffic. close
        /// checks it for null before closing it.
        /// </summary>
        private NegotiateStream negotiateStream;
        /// <summary>
        /// Shares one BufferedStream with reader. A written request stays in the buffer until
        /// Flush, so every request method flushes before it reads; without that, the read would
        /// wait for a reply to bytes that were never sent.
        /// </summary>
        private BinaryWriterArray writer;
        /// <summary>
        /// Reads replies from the same buffered stream. Payload fields must be read in exactly the
        /// order the server writes them, or every later read on this connection is misaligned.
        /// </summary>
        private BinaryReaderArray reader;
        /// <summary>
        /// Becomes true only together with authenticated, when the handshake reply is OK. close
        /// sends QUIT only while it is true.
        /// </summary>
        private bool opened = false;
        private bool authenticated = false;
        /// <summary>
        /// Makes Dispose run its cleanup once, whether the call comes from Dispose() or from the
        /// finalizer.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Given in seconds. setupConn multiplies by 1000, so 30 becomes a 30000 ms read timeout.
        /// Because the field is public and static, changing it affects every later construction
        /// that relies on the defaults, including the connection-string constructor.
        /// </summary>
        public static int defaultReadTimeout = 30;
        /// <summary>
        /// Also in seconds: 10 becomes a 10000 ms write timeout on the socket stream.
        /// </summary>
        public static int defaultWriteTimeout = 10;

        /// <summary>
        /// Timeouts are on with the default values, there is no failover host, and username and
        /// password are sent for authentication.
        /// </summary>
        public IPClient(string host, int port, string username, string password, out bool success)
        {
            setupConn(host, port, username, password, out success, true, defaultReadTimeout, defaultWriteTimeout, "", false);
        }

        /// <summary>
        /// Passing false leaves the socket timeouts unset and asks the server for AUTH_NO_TIMEOUT
        /// instead of AUTH.
        /// </summary>
        public IPClient(string host, int port, string username, string password, out bool success, bool enableTimeOut)
        {
            setupConn(host, port, username, password, out success, enableTimeOut, defaultReadTimeout, defaultWriteTimeout, "", false);
        }

        /// <summary>
        /// readTimeout and writeTimeout are whole seconds, and they take effect only when
        /// enableTimeOut is true.
        /// </summary>
        public IPClient(string host, int port, string username, string password, out bool success, bool enableTimeOut, int readTimeout, int writeTimeout)
        {
            setupConn(host, port, username, password, out success, enableTimeOut, readTimeout, writeTimeout, "", false);
        }
        
        /// <summary>
        /// A null or empty failover_host means no failover. Otherwise that host is tried on the
        /// same port after the first Connect throws.
        /// </summary>
        public IPClient(string host, int port, string username, string password, out bool success, bool enableTimeOut, int readTimeout, int writeTimeout, string failover_host)
        {
            setupConn(host, port, username, password, out success, enableTimeOut, readTimeout, writeTimeout, failover_host, false);
        }

        /// <summary>
        /// With windowsAuth true, username and password are accepted but never sent; the negotiated
        /// identity is used instead.
        /// </summary>
        public IPClient(string host, int port, string username, string password, out bool success, bool enableTimeOut, int readTimeout, int writeTimeout, string failover_host, bool windowsAuth)
        {
            setupConn(host, port, username, password, out success, enableTimeOut, readTimeout, writeTimeout, failover_host, windowsAuth);
        }

        /// <summary>
        /// Parses semicolon-separated name=value pairs and then runs the same handshake as the
        /// other constructors. For example, "Host=db1; Port=6000;Pwd=x;AutoTimeout=False" gives
        /// host db1, port 6000, password x, and timeouts enabled, because only the exact text false
        /// turns them off.
        /// </summary>
        public IPClient(string connString, out bool success)
        {
            //Host=localhost;Port=5060;Username=username;Pwd=password;IRDB=dbname;AutoTimeout=false;

            string host = "localhost";
            // Used unchanged when the string has no Port entry.
            ushort port = (ushort)DBConfig.DefaultPort;
            string password = "";
            string username = "default";
            string failoverhost = "";
            // Timeouts default to off here, while the constructors without an enableTimeOut
            // argument default them to on.
            bool auto_timeout = false;
            bool windowsauth = false;

            string cs = connString.Trim();

            // A trailing ';' yields an empty segment with no '=', and that segment is skipped. No
            // value can contain ';', because the split happens before any key is examined.
            string[] options = cs.Split(';');
            foreach (string s in options)
            {
                if(s.Contains("="))
                {
                    // Names are trimmed and lowercased, so HOST, Host and host all match. Values
                    // are only trimmed, so their case is kept.
                    string name = s.Substring(0, s.IndexOf('=')).Trim().ToLower();
                    // The text is split at the first '=' only, so "Pwd=a=b" sets the password to
                    // a=b.
                    string value = s.Substring(s.IndexOf('=') + 1).Trim();

                    // Each recognised name ends with continue. Unknown names fall through and are
                    // ignored, and a name that appears twice keeps its last value.
                    if (name.CompareTo("pwd") == 0)
                    {//Allow Jet/.Net7 Style Standard
                        password = value;
                        continue;
                    }

                    if (name.CompareTo("host") == 0)
                    {
                        host = value;
                        continue;
                    }

                    if (name.CompareTo("port") == 0)
                    {
                        // int.Parse throws FormatException on non-numeric text. The cast to ushort
                        // keeps only the low 16 bits in the default unchecked context, so 70000
                        // becomes 4464.
                        port = (ushort)int.Parse(value);
                        continue;
                    }

                    // The name is recognised so it is not misread, but its value is discarded. No
                    // database is selected while connecting.
                    if (name.CompareTo("irdb") == 0 || name.CompareTo("database") == 0)
                    {//This is just for server side connections that may call a ODBC version that auto opens/reloads the database.
                        continue;
                    }

                    if (name.CompareTo("username") == 0)
                    {//Allow Jet Style Standard
                        username = value;
                        continue;
                    }

                    if (name.CompareTo("failover_host") == 0)
                    {
                        failoverhost = value;
                        continue;
                    }

                    // Only the exact lowercase value true enables it; "True" leaves windowsauth
                    // false, and the entry is then ignored.
                    if (name.CompareTo("windowsauth") == 0 && value.CompareTo("true") == 0)
                    {
                        windowsauth = true;
                        continue;
                    }

                    if (name.CompareTo("autotimeout") == 0)
                    {
                        // Any value other than the exact text false enables timeouts, so False, no
                        // or 0 all turn them on.
                        auto_timeout = value.CompareTo("false") == 0 ? false : true;
                        continue;
                    }
                }
            }

            // The string cannot set the timeout lengths, so the current static defaults are always
            // used here.
            setupConn(host, port, username, password, out success, auto_timeout, defaultReadTimeout, defaultWriteTimeout, failoverhost, windowsauth);
        }

        /// <summary>
        /// Connects, sets up the streams and runs the handshake. Its results are left in opened,
        /// authenticated and success, and the later request methods depend on them. The out success
        /// is assigned only on the paths that return; any exception propagates to the caller.
        /// </summary>
        private void setupConn(string host, int port, string username, string password, 
                        out bool success, bool enableTimeOut, int readTimeout, int writeTimeout, 
                        string failoverHost, bool windowsAuth)
        {
            // Failover is tried only when the first Connect throws. If the failover host also
            // fails, that exception leaves the constructor.
            if (failoverHost != null && failoverHost.Length > 0)
            {
                try
                {
                    client.Connect(host, port);
                }
                catch (Exception e)
                {
                    // Cleanup old connection
                    try
                    {
                        // Errors while closing the failed client are ignored, because the client
                        // is replaced straight after.
                        client.Close();
                    }
                    catch (Exception e2) { }
                    // A new TcpClient is needed to connect to the failover host; the field now
                    // refers to it for the rest of the instance's life.
                    client = new TcpClient();

                    //Connect to failover controller
                    client.Connect(failoverHost, port);
                }
            }
            else
            {
                // With no failover host, a connect failure is thrown straight to the constructor's
                // caller.
                client.Connect(host, port);
            }

            // Both the optional negotiation layer and the buffered stream are built on this
            // stream.
            netStream = client.GetStream();

            if (windowsAuth)
            {
                // leaveInnerStreamOpen is false, so closing negotiateStream also closes netStream.
                negotiateStream = new NegotiateStream(netStream, false);
                // The parameterless overload authenticates with the current process's default
                // network credentials and blocks until the exchange finishes, throwing if
                // authentication fails.
                negotiateStream.AuthenticateAsClient();
            }

            // The timeouts are applied after negotiation, so the negotiation itself runs without
            // them. NegotiateStream reads and writes through netStream, so the limits apply to
            // later negotiated traffic too.
            if(enableTimeOut)
            {
                netStream.ReadTimeout = readTimeout * 1000;
                netStream.WriteTimeout = writeTimeout * 1000;
            }

            // A single 100000-byte BufferedStream serves both directions. It is built on the
            // negotiated stream when windowsAuth is set, so all later frames go through that
            // layer.
            BufferedStream binStream = new BufferedStream(windowsAuth ? negotiateStream : netStream, 100000);

            writer = new BinaryWriterArray(binStream);
            reader = new BinaryReaderArray(binStream);

            // The handshake frame is the magic number, then the AUTH or AUTH_NO_TIMEOUT code, then
            // the username and password when password authentication is used. The server answers
            // with the magic number and a status code.
            writer.Write(InMemoryDBHost.MAGIC_NUM);
            if (enableTimeOut)
            {//Auto timeout. Disconnect when connection timesout.
                writer.Write((byte)InMemoryProtocol.AUTH);
            }
            else
            {//Never timeout. Keep Client Open
                writer.Write((byte)InMemoryProtocol.AUTH_NO_TIMEOUT);
            }

            //Send Username/Password
            if (!windowsAuth)
            {
                // The username must come before the password, because the server reads them in
                // that order.
                writer.Write(username);
                writer.Write(password);
            }

            // Pushes the whole handshake out of the 100000-byte buffer. A frame this small would
            // otherwise never reach the server.
            writer.Flush();

            // When timeouts are on, a server that never answers makes this read throw after
            // readTimeout seconds, and that exception leaves the constructor.
            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                // opened was never set, so every later operation refuses with its not-connected
                // result.
                success = false;
                authenticated = false;
                return;
            }

            // The byte is cast without checking it, so an unknown value simply lands in the else
            // branch below.
            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                success = true;
                opened = true;
                authenticated = true;
                return;
            }
            else
            {
                // Any code other than OK, including ERR, is treated as a refused login, and the
                // socket is closed.
                opened = false;
                authenticated = false;
                success = false;
                client.Close();
                return;
            }
        }

        /// <summary>
        /// Asks the server to load a named database. The request is magic number, LOAD and the
        /// name; the reply is magic number and a status code with no further payload. It returns
        /// true only on OK, and otherwise explains in errors where it can.
        /// </summary>
        public bool load(string dbName, out string errors)
        {
            errors = "";
            
            // opened and authenticated are false after a failed handshake, and client.Connected is
            // false once the socket has closed, so any of the three stops the call before anything
            // is written.
            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Authenticated or Connected";
                return false;
            }

            // Also checks the underlying Socket. Like TcpClient.Connected, this reports the state
            // as of the last operation rather than probing the peer.
            if(!client.Client.Connected)
            {
                errors = "Not Authenticated or Connected";
                return false;
            }

            // A null or empty name is rejected locally, and nothing is sent.
            if (dbName == null || dbName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot load a blank database.";
                return false;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.LOAD);
            writer.Write(dbName);

            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                // On a protocol mismatch the socket is closed and errors stays empty; later calls
                // then fail the connected checks above.
                return false;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                return true;
            }

            // PENDING_LOAD means the server is still loading the database, so the caller can retry
            // later.
            if (rsp == InMemoryProtocol.PENDING_LOAD)
            {
                errors = "Database is currently loading on the Server. Please try back again.";
                return false;
            }

            // Here the server sends no message after ERR, so no string is read and fixed text is
            // reported instead.
            if (rsp == InMemoryProtocol.ERR)
            {
                errors = "Error Loading Database";
                return false;
            }

            // Any other code returns false and leaves errors empty.
            return false;
        }

        /// <summary>
        /// Same exchange as load, but with UNLOAD. There is no PENDING_LOAD branch, so that code
        /// falls to the final false with empty errors.
        /// </summary>
        public bool unload(string dbName, out string errors)
        {
            errors = "";

            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Authenticated or Connected";
                return false;
            }

            if (!client.Client.Connected)
            {
                errors = "Not Authenticated or Connected";
                return false;
            }

            if (dbName == null || dbName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot unload a blank database.";
                return false;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.UNLOAD);
            writer.Write(dbName);

            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                return false;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                return true;
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                errors = "Error Unloading Database";
                return false;
            }

            return false;
        }

        /// <summary>
        /// Same exchange and reply handling as load, but with RELOAD, including the PENDING_LOAD
        /// and ERR texts.
        /// </summary>
        public bool reload(string dbName, out string errors)
        {
            errors = "";

            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Authenticated or Connected";
                return false;
            }

            if (!client.Client.Connected)
            {
                errors = "Not Authenticated or Connected";
                return false;
            }

            if (dbName == null || dbName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot reload a blank database.";
                return false;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.RELOAD);
            writer.Write(dbName);

            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                return false;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                return true;
            }

            if (rsp == InMemoryProtocol.PENDING_LOAD)
            {
                errors = "Database is currently loading on the Server. Please try back again.";
                return false;
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                errors = "Error Loading Database";
                return false;
            }

            return false;
        }

        /// <summary>
        /// Sends DELETE_DB with the name. Unlike load, an ERR reply is followed by a message
        /// string, which is read into errors, and unknown codes are reported as Invalid Response.
        /// </summary>
        public bool deleteDB(string dbName, out string errors)
        {
            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Connected";
                return false;
            }

            if (!client.Client.Connected)
            {
                errors = "Not Connected";
                return false;
            }

            if (dbName == null || dbName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot execute a query against a blank database.";
                return false;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.DELETE_DB);
            writer.Write(dbName);

            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                // errors is set on every path of this method, so the out parameter is always
                // assigned before it returns.
                errors = "Protocol Error";
                return false;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                errors = "";
                return true;
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                errors = reader.ReadString();
                return false;
            }

            errors = "Invalid Response";
            return false;
        }

        /// <summary>
        /// Runs one SQL text against a database. The request is magic number, EXECUTE, database
        /// name and SQL. An OK reply is followed by a result set that InMemoryTable reads from the
        /// stream, and an ERR reply by a message string.
        /// </summary>
        public InMemoryTable execute(string dbName, string sql, out string errors)
        {
            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (!client.Client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (dbName == null || dbName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot execute a query against a blank database.";
                return null;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.EXECUTE);
            writer.Write(dbName);
            writer.Write(sql); 
            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                errors = "Protocol Error";
                return null;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                // The table constructor reads the result set straight from the shared reader. It
                // has to consume all of it so that the next request's reply starts in the right
                // place.
                InMemoryTable result = new InMemoryTable(reader);
                errors = "";
                return result;
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                errors = reader.ReadString();
                return null;
            }

            errors = "Invalid Response";
            return null;
        }

        /// <summary>
        /// Sends the request with the EXECUTE_WITH_PARAMS code.
        /// </summary>
        public InMemoryTable executeWithParams(string dbName, string sql, Dictionary<string, ImpVar> parameters, out string errors)
        {
            return executeWithParams(dbName, sql, parameters, out errors, false);
        }

        /// <summary>
        /// Identical exchange, but with the EXECUTE_SP_WITH_PARAMS code, so the server treats sql
        /// as a stored procedure call.
        /// </summary>
        public InMemoryTable executeSPWithParams(string dbName, string sql, Dictionary<string, ImpVar> parameters, out string errors)
        {
            return executeWithParams(dbName, sql, parameters, out errors, true);
        }

        /// <summary>
        /// The request is magic number, code, database name and SQL, then the parameter count as an
        /// int and each name followed by its ImpVar encoding. parameters must not be null; unlike
        /// statementExecute, a null collection is not turned into zero.
        /// </summary>
        private InMemoryTable executeWithParams(string dbName, string sql, Dictionary<string, ImpVar> parameters, out string errors, bool isStoredProcedure)
        {
            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (!client.Client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (dbName == null || dbName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot execute a query against a blank database.";
                return null;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);

            if (isStoredProcedure)
            {
                writer.Write((byte)InMemoryProtocol.EXECUTE_SP_WITH_PARAMS);
            }
            else
            {
                writer.Write((byte)InMemoryProtocol.EXECUTE_WITH_PARAMS);
            }
     
            writer.Write(dbName);
            writer.Write(sql);

            writer.Write(parameters.Count);
            // Pairs are sent in the dictionary's enumeration order, and the names themselves
            // identify the parameters.
            foreach (KeyValuePair<string, ImpVar> kvp in parameters)
            {
                writer.Write(kvp.Key);
                // Each value writes its own encoding straight after its name, so the server's
                // reader must match ImpVar's layout.
                kvp.Value.Write(writer);
            }

            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                errors = "Protocol Error";
                return null;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                InMemoryTable result = new InMemoryTable(reader);
                errors = "";
                return result;
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                errors = reader.ReadString();
                return null;
            }

            errors = "Invalid Response";
            return null;
        }

        /// <summary>
        /// Prepares SQL on the server. The out values are set to null and -1 before any check, so
        /// they hold those values on every failure path. An OK reply carries the statement name,
        /// the parameter count and then a table read with the two-argument InMemoryTable
        /// constructor.
        /// </summary>
        public InMemoryTable prepareStatement(string dbName, string sql, out string statementName, out int noParams, out string errors)
        {
            statementName = null;
            noParams = -1;

            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (!client.Client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (dbName == null || dbName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot execute a statement against a blank database.";
                return null;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.PREPARE_STATEMENT);
            writer.Write(dbName);
            writer.Write(sql);
            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                errors = "Protocol Error";
                return null;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                // These fields must be read in this order, name then count, before the table, to
                // match the reply layout.
                statementName = reader.ReadString();
                noParams = reader.ReadInt32();
                InMemoryTable result = new InMemoryTable(reader, true);
                errors = "";
                return result;
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                errors = reader.ReadString();
                return null;
            }

            errors = "Invalid Response";
            return null;
        }

        /// <summary>
        /// Sends DROP_STATEMENT with a statement name, normally the one returned by
        /// prepareStatement. An ERR reply carries a message string.
        /// </summary>
        public bool dropStatement(string dbName, string statementName, out string errors)
        {
            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Connected";
                return false;
            }

            if (!client.Client.Connected)
            {
                errors = "Not Connected";
                return false;
            }

            if (dbName == null || dbName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot drop a statement against a blank database.";
                return false;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.DROP_STATEMENT);
            writer.Write(dbName);
            writer.Write(statementName);
            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                errors = "Protocol Error";
                return false;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                errors = "";
                return true;
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                errors = reader.ReadString();
                return false;
            }

            errors = "Invalid Response";
            return false;
        }

        /// <summary>
        /// Opens a server-side cursor over SQL. cursorName is null on every failure path. An OK
        /// reply carries the cursor name, then a table read with the two-argument constructor.
        /// </summary>
        public InMemoryTable createCursor(string dbName, string sql, out string cursorName, out string errors)
        {
            cursorName = null;

            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (!client.Client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (dbName == null || dbName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot create a cursor against a blank database.";
                return null;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.CREATE_CURSOR);
            writer.Write(dbName);
            writer.Write(sql);
            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                errors = "Protocol Error";
                return null;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                cursorName = reader.ReadString();
                InMemoryTable result = new InMemoryTable(reader, true);
                errors = "";
                return result;
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                errors = reader.ReadString();
                return null;
            }

            errors = "Invalid Response";
            return null;
        }

        /// <summary>
        /// Requests rows from an open cursor. Every failure, including a refused request, a
        /// protocol mismatch or an ERR reply, returns null with no explanation, so callers cannot
        /// tell these cases apart.
        /// </summary>
        public InMemoryTable fetchFromCursor(string databaseName, string cursorName, int startRow, int endRow)
        {
            if (!opened || !authenticated || !client.Connected)
            {
                return null;
            }

            if (!client.Client.Connected)
            {
                return null;
            }

            if (databaseName == null || databaseName.Length == 0)
            {
                return null;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.FETCH_FROM_CURSOR);
            writer.Write(databaseName);
            writer.Write(cursorName);
            // startRow is written before endRow, both as 32-bit ints, in the order the server
            // reads them.
            writer.Write(startRow);
            writer.Write(endRow);
            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                return null;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                return new InMemoryTable(reader);
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                // Nothing is read after ERR here, so this reply is taken to carry no message.
                return null;
            }
            return null;
        }

        /// <summary>
        /// Sends CLOSE_CURSOR with the database and cursor names. An ERR reply carries a message
        /// string, which is placed in errors.
        /// </summary>
        public bool closeCursor(string databaseName, string cursorName, out string errors)
        {
            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Connected";
                return false;
            }

            if (!client.Client.Connected)
            {
                errors = "Not Connected";
                return false;
            }

            if (databaseName == null || databaseName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot close a cursor against a blank database.";
                return false;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.CLOSE_CURSOR);
            writer.Write(databaseName);
            writer.Write(cursorName);
            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                errors = "Protocol Error";
                return false;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                errors = "";
                return true;
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                errors = reader.ReadString();
                return false;
            }

            errors = "Invalid Response";
            return false;
        }

        /// <summary>
        /// Runs a prepared statement with positional string parameters. A null list sends a count
        /// of zero. For example, ["5", "abc"] is written as the count 2 and then "5" and "abc", in
        /// list order.
        /// </summary>
        public InMemoryTable statementExecute(string dbName, string statementName, List<string> parameters, out string errors)
        {
            int noparams = 0;
            if (parameters != null)
            {
                noparams = parameters.Count;
            }

            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (!client.Client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (dbName == null || dbName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot execute a statement against a blank database.";
                return null;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.STATEMENT_EXECUTE);
            writer.Write(dbName);
            writer.Write(statementName);

            writer.Write(noparams);
            // The loop runs to the count worked out before the checks, so a null list is never
            // indexed.
            for (int i = 0; i < noparams; i++)
            {
                writer.Write(parameters[i]);
            }

            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                errors = "Protocol Error";
                return null;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                // An OK reply carries a result set in the same form as execute, read with the
                // one-argument constructor.
                InMemoryTable result = new InMemoryTable(reader);
                errors = "";
                return result;
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                errors = reader.ReadString();
                return null;
            }

            errors = "Invalid Response";
            return null;
        }

        /// <summary>
        /// Like statementExecute, but asks the server to open a cursor over the statement's result.
        /// cursorName is an empty string on failure here, not null as in createCursor.
        /// </summary>
        public InMemoryTable statementCreateCursor(string dbName, string statementName, List<string> parameters, out string cursorName, out string errors)
        {
            int noparams = 0;
            cursorName = "";

            if (parameters != null)
            {
                noparams = parameters.Count;
            }

            if (!opened || !authenticated || !client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (!client.Client.Connected)
            {
                errors = "Not Connected";
                return null;
            }

            if (dbName == null || dbName.Length == 0)
            {
                errors = "The database name needs to be specified. You cannot create a cursor from a statement against a blank database.";
                return null;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.STATEMENT_CREATE_CURSOR);
            writer.Write(dbName);
            writer.Write(statementName);

            writer.Write(noparams);
            for (int i = 0; i < noparams; i++)
            {
                writer.Write(parameters[i]);
            }

            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                errors = "Protocol Error";
                return null;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                // The cursor name comes before the table, and the table is read with the
                // two-argument constructor, as in createCursor.
                cursorName = reader.ReadString();
                InMemoryTable result = new InMemoryTable(reader, true);
                errors = "";
                return result;
            }

            if (rsp == InMemoryProtocol.ERR)
            {
                errors = reader.ReadString();
                return null;
            }

            errors = "Invalid Response";
            return null;
        }

        /// <summary>
        /// Returns table names as an object array of strings, or null on any failure. A database
        /// with no tables gives an empty array, not null.
        /// </summary>
        public object[] listTables(string dbName)
        {
            if (!opened || !authenticated || !client.Connected)
            {
                return null;
            }

            if(!client.Client.Connected)
            {
                return null;
            }

            if (dbName == null || dbName.Length == 0)
            {
                return null;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.LIST_TABLES);
            writer.Write(dbName);
            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                return null;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                // The reply is a 32-bit count followed by exactly that many strings.
                int numTables = reader.ReadInt32();
                object[] tableList = new object[numTables];
                for (int i = 0; i < numTables; i++)
                {
                    tableList[i] = reader.ReadString();
                }

                return tableList;
            }

            return null;
        }

        /// <summary>
        /// Returns field names and appends each field's DataTypes to datatypes in the same order
        /// when a list is given. The list is appended to, never cleared, so pass an empty one to
        /// keep the positions aligned.
        /// </summary>
        public object[] listFields(string dbName, string tableName, List<DataTypes> datatypes)
        {
            if (!opened || !authenticated || !client.Connected)
            {
                return null;
            }

            if (!client.Client.Connected)
            {
                return null;
            }

            if (dbName == null || dbName.Length == 0)
            {
                return null;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.LIST_FIELDS);
            writer.Write(dbName);
            writer.Write(tableName);
            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                return null;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                // Each field is sent as a name string, a type byte and two Int32 values. For
                // example, with two fields the loop reads name, byte, int, int twice, and
                // datatypes gains two entries.
                int noFields = reader.ReadInt32();
                object[] fieldList = new object[noFields];

                for (int i = 0; i < noFields; i++)
                {
                    fieldList[i] = reader.ReadString();
                    DataTypes thisType = (DataTypes)reader.ReadByte();
                    if (datatypes != null)
                    {
                        datatypes.Add(thisType);
                    }
                    // The two Int32 values are read and discarded so the stream stays aligned for
                    // the next field and the next request.
                    reader.ReadInt32();
                    reader.ReadInt32();
                }

                return fieldList;
            }

            return null;
        }

        /// <summary>
        /// Sends ISLOADINGV2 and returns the Int32 from an OK reply unchanged. -1 is returned on
        /// every failure path.
        /// </summary>
        public int isLoading(string dbName)
        {
            if (!opened || !authenticated || !client.Connected)
            {
                return -1;
            }

            if(!client.Client.Connected)
            {
                return -1;
            }

            if (dbName == null || dbName.Length == 0)
            {
                return -1;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.ISLOADINGV2);
            writer.Write(dbName);
            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                return -1;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                return reader.ReadInt32();
            }

            return -1;
        }
        
        /// <summary>
        /// Needs no database name and skips the socket-level check that the per-database methods
        /// make. The reply is a count followed by that many name strings.
        /// </summary>
        public object[] listDatabases()
        {
            if (!opened || !authenticated || !client.Connected)
            {
                return null;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.LIST_DBS);
            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                return null;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                int numDBs = reader.ReadInt32();
                object[] dbList = new object[numDBs];
                for (int i = 0; i < numDBs; i++)
                {
                    dbList[i] = reader.ReadString();
                }

                return dbList;
            }

            return null;
        }

        /// <summary>
        /// For each database the reply carries a name, an Int32 load status, then Int64 values:
        /// loaded file time, loaded time, loaded file size, estimated size, current file time and
        /// current file size. They must be read in exactly this order.
        /// </summary>
        public DBStats[] listDatabasesDetailed()
        {
            if (!opened || !authenticated || !client.Connected)
            {
                return null;
            }

            writer.Write(InMemoryDBHost.MAGIC_NUM);
            writer.Write((byte)InMemoryProtocol.LIST_DBS_DETAILED);
            writer.Flush();

            ushort response = reader.ReadUInt16();
            if (response != InMemoryDBHost.MAGIC_NUM)
            {
                //Close socket since the protocol went wrong
                client.Close();
                return null;
            }

            InMemoryProtocol rsp = (InMemoryProtocol)reader.ReadByte();

            if (rsp == InMemoryProtocol.OK)
            {
                int numDBs = reader.ReadInt32();
                DBStats[] dbList = new DBStats[numDBs];
                for (int i = 0; i < numDBs; i++)
                {
                    DBStats thisDBStat = new DBStats();
                    thisDBStat.dbName = reader.ReadString();
                    thisDBStat.loadStatus = (LoadStatus)reader.ReadInt32();
                    // DateTime.FromBinary decodes the 64-bit form produced by DateTime.ToBinary,
                    // including its Kind.
                    thisDBStat.loadedFileCreated = DateTime.FromBinary(reader.ReadInt64());
                    thisDBStat.loadedTime = DateTime.FromBinary(reader.ReadInt64());
                    thisDBStat.loadedFileSize = reader.ReadInt64();
                    thisDBStat.estimatedSize = reader.ReadInt64();
                    thisDBStat.currentFileCreated = DateTime.FromBinary(reader.ReadInt64());
                    thisDBStat.currentFileSize = reader.ReadInt64();
                    dbList[i] = thisDBStat;
                }

                return dbList;
            }

            return null;
        }

        /// <summary>
        /// Sends QUIT without waiting for a reply, closes the streams and the socket, and clears
        /// both flags. When opened is already false it does nothing, which is the case after a
        /// failed handshake that has already closed the socket.
        /// </summary>
        public void close()
        {
            // If any step of the quit sequence throws, control moves to the catch, which still
            // closes the socket.
            try
            {
                if(opened)
                {
                    writer.Write(InMemoryDBHost.MAGIC_NUM);
                    writer.Write((byte)InMemoryProtocol.QUIT);
                    writer.Flush();

                    // The reader and writer are closed before the socket, so the buffered QUIT has
                    // already been flushed.
                    reader.Close();
                    writer.Close();

                    // Closing negotiateStream also closes netStream because it was created with
                    // leaveInnerStreamOpen false; errors from that close are ignored.
                    if(negotiateStream != null)
                    {
                        try
                        {
                            negotiateStream.Close();
                        }
                        catch (Exception e) { }

                    }

                    client.Close();
                    // Clearing the flags makes later operations refuse and makes a second close do
                    // nothing.
                    opened = false;
                    authenticated = false;
                }
            }
            catch (Exception e) { client.Close(); }
        }

        /// <summary>
        /// Explicit disposal closes the connection and stops the finalizer from running later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// Runs only when Dispose was never called, and then still tries to close the connection.
        /// </summary>
        ~IPClient()
        {
            Dispose(false);
        }
        /// <summary>
        /// The disposed check makes repeated calls do nothing. Errors from close are swallowed, so
        /// disposal itself never throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                // Called only on the explicit path, because the finalizer is already running on
                // the other path.
                GC.SuppressFinalize(this);
            }

            try
            {
                close();
            }
            catch (Exception e) { }

            // Set even when close failed, so cleanup is never attempted twice.
            disposed = true;
        }
    }
}
