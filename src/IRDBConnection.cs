/*
 * Connects an ADO.NET consumer to an IRDB server by holding one irdbcom client built from the
 * connection string. Open disconnects any previous client, connects with a fresh one, loads the
 * named database when the string has one, and only then reports Open. Close disconnects but keeps
 * the client object, which commands fetch through getIRDBClient. DataSource and GetSchema read
 * from that client when open.
 */
using System;
using System.Data.Common;

namespace irdbProvider
{
    public class IRDBConnection : DbConnection
    {
        private System.Data.ConnectionState m_state;
        private string m_sConnString;
        /// <summary>
        /// Replaced on each Open and not cleared by Close, so after Close it still exists but is
        /// disconnected. Remote calls through it then report Not Connected, which IRDBCommand
        /// throws.
        /// </summary>
        private irdbProvider.io.irdbcom client;

        protected override System.Data.Common.DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel)
        {
            throw new NotImplementedException();
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotImplementedException();
        }

        public override void Open()
        {
            // Closing first disconnects a client left from an earlier Open before it is replaced.
            // It also sets the state to Closed, so a failure below leaves the connection Closed.
            Close();
            client = new io.irdbcom();
            // The false autotimeout applies only when the string has no autotimeout key. Parse or
            // connection failures throw from here, since this client does not suppress exceptions.
            client.remoteConnect(m_sConnString, false);
            string errors = "";
            // Without a database in the string nothing is loaded and errors stays empty, so the
            // connection opens with no database loaded.
            if(client.isDatabaseSet()) {
            	client.remoteLoad(out errors);
            }
            // The result of remoteLoad is not consulted; a non-empty errors string alone fails the
            // Open, after disconnecting.
            if (errors.Length > 0)
            {
                Close();
                throw new Exception(errors);
            }
            m_state = System.Data.ConnectionState.Open;
        }

        public override void Close()
        {
            if (client != null)
            {
                client.remoteDisconnect();
            }
            m_state = System.Data.ConnectionState.Closed;
        }

        public io.irdbcom getIRDBClient()
        {
            return client;
        }
        public override string ConnectionString
        {
            get
            {
                return m_sConnString;
            }
            set
            {
                m_sConnString = value;
            }
        }

        protected override DbCommand CreateDbCommand()
        {
            DbCommand dbc = new IRDBCommand();
            dbc.Connection=this;
            return dbc;
        }

        public override string DataSource
        {
            get
            {
                // When closed, the string is parsed with a throwaway client whose exceptions are
                // suppressed, so a string without a password falls back to localhost instead of
                // throwing.
                if (m_state == System.Data.ConnectionState.Open)
                {
                    return client.getRemoteHost();
                }
                if (m_sConnString == null)
                {
                    return "localhost";
                }
                else
                {
                    io.irdbcom client2 = new io.irdbcom();
                    client2.suppressExceptions();
                    bool bResult = client2.parseConnString(m_sConnString);
                    if (bResult)
                    {
                        return client2.getRemoteHost();
                    }
                }
                return "localhost";
            }

        }

        public override string Database
        {
            get { return "irdb"; }
        }

        public override string ServerVersion
        {
            get { return "1.0"; }
        }

        public override System.Data.ConnectionState State
        {
            get
            {
                return m_state;
            }
        }

        public override System.Data.DataTable GetSchema()
        {
            return GetSchema("", null);
        }

        public override System.Data.DataTable GetSchema(string schemaType)
        {
            return GetSchema(schemaType,null);
        }

        public override System.Data.DataTable GetSchema(string schemaType, string[] restrictions)
        {
            // Names match case-insensitively, and an unrecognised name, including the empty name
            // passed by GetSchema(), returns null. Tables and Databases need an open connection;
            // MetaDataCollections does not.
            switch (schemaType.ToLower())
            {
                case "metadatacollections":
                    return IRDBSchema.GetMetadata();
                case "tables":
                    if (m_state != System.Data.ConnectionState.Open || client == null)
                        throw new Exception("Not connected to IRDB Database");
                    return IRDBSchema.GetTables(client);
                case "databases":
                    if (m_state != System.Data.ConnectionState.Open || client == null)
                        throw new Exception("Not connected to IRDB Database");
                    return IRDBSchema.GetDatabases(client);
            }
            return null;
        }
    }
}
