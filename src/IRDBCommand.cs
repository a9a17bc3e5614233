/*
 * Runs SQL text or a stored procedure on an IRDB server through the client held by an
 * IRDBConnection, and returns the results as an IRDBDataReader over an in-memory table.
 * CommandText, CommandType, Connection and Parameters are set first. ExecuteDbDataReader then
 * picks one of three remote calls on the connection's client, turns a non-empty error string or a
 * null table into an exception, and wraps the table. ExecuteScalar reuses that path and takes the
 * first column of the first row.
 */
using System;
using System.Data.Common;

namespace irdbProvider
{
    public class IRDBCommand : DbCommand
    {
        /// <summary>
        /// Starts as Text, and the setter allows only Text or StoredProcedure, so
        /// ExecuteDbDataReader treats any value other than Text as a stored procedure.
        /// </summary>
        private System.Data.CommandType m_commandType = System.Data.CommandType.Text;
        private string m_commandText;
        private int m_timeout;
        private IRDBConnection m_irdbConn;
        /// <summary>
        /// Created once per command. Parameters and DbParameterCollection both return this same
        /// instance, so parameters added through either view are sent.
        /// </summary>
        private IRDBParameterCollection _parameterCollection = new IRDBParameterCollection();

        public override void Cancel()
        {
        }

        public override string CommandText
        {
            get
            {
                return m_commandText;
            }
            set
            {
                m_commandText = value;
            }
        }

        public override int CommandTimeout
        {
            get
            {
                return m_timeout;
            }
            set
            {
                m_timeout = value;
            }
        }

        public override System.Data.CommandType CommandType
        {
            get
            {
                return m_commandType;
            }
            set
            {
                // Any other CommandType, such as TableDirect, throws NotImplementedException and
                // leaves the current value unchanged.
                switch (value)
                {
                    case System.Data.CommandType.Text:
                    case System.Data.CommandType.StoredProcedure:
                        m_commandType = value;
                        break;
                    default:
                        throw new NotImplementedException();
                }

            }
        }

        protected override DbConnection DbConnection
        {
            get
            {
                return m_irdbConn;
            }
            set
            {
                // Only an IRDBConnection is accepted because execution calls its getIRDBClient.
                // Assigning null also throws, since null is not an IRDBConnection.
                if (value is IRDBConnection)
                    m_irdbConn = (IRDBConnection)value;
                else
                    throw new NotImplementedException();
            }
        }

        protected override DbTransaction DbTransaction
        {
            get
            {
                return null;
            }

            set
            {
            }
        }

        public override bool DesignTimeVisible
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        protected override DbDataReader ExecuteDbDataReader(System.Data.CommandBehavior behavior)
        {
            // Without text or a connection this returns null instead of throwing, and
            // ExecuteScalar turns that null into an InvalidOperationException. The behavior
            // argument is not consulted.
            if (m_commandText == null || m_irdbConn == null)
                return null;
            string errors = "";
            io.InMemoryTable imt = null;
            if (m_commandType == System.Data.CommandType.Text)
            {
                // Text commands without parameters use the plain execute call; once any parameter
                // exists, the whole collection is sent with the SQL.
                if (Parameters.Count > 0)
                {
                    imt = m_irdbConn.getIRDBClient().remoteExecuteWithParamsIT(m_commandText, Parameters.getIRDBParameters(), out errors);
                }
                else
                {
                    imt = m_irdbConn.getIRDBClient().remoteExecuteIT(m_commandText, out errors);
                }
            }
            else
            { // do it for Stored Proc
                // Stored procedures always go through the parameter call, even with an empty
                // collection.
                imt = m_irdbConn.getIRDBClient().remoteExecuteSPWithParamsIT(m_commandText, Parameters.getIRDBParameters(), out errors);
            }

            // The client returns a null table whenever errors is non-empty, so errors is checked
            // first. This surfaces the server's message rather than the generic one below.
            if (errors.Length > 0)
            {
                Console.WriteLine(errors);
                throw new Exception(errors);
            }
            if (imt == null)
            {
                throw new Exception("Error, Trying to Execute SQL");
            }

            // The reader wraps the table the client call returned.
            return new IRDBDataReader(imt);
        }

        public override int ExecuteNonQuery()
        {
            throw new NotImplementedException();
        }

        public override object ExecuteScalar()
        {
            // A null reader here means CommandText or Connection was unset, since every other
            // failure in ExecuteDbDataReader throws.
            IRDBDataReader rdr = ((IRDBDataReader)ExecuteDbDataReader(System.Data.CommandBehavior.SingleResult));
            if (rdr == null)
            {
                throw new InvalidOperationException("ExecuteScalar needs CommandText and Connection to be set.");
            }
            // Only the first row's first column is read, and an empty result gives DBNull.Value.
            if (rdr.Read())
            {
                return rdr[0];
            }
            return System.DBNull.Value;
        }

        public override void Prepare()
        {
            throw new NotImplementedException();
        }

        protected override DbParameter CreateDbParameter()
        {
            return CreateParameter();
        }

        /// <summary>
        /// Hides DbCommand.CreateParameter to return the typed IRDBParameter. CreateDbParameter
        /// delegates here, so both routes yield the same type.
        /// </summary>
        public IRDBParameter CreateParameter()
        {
            return new IRDBParameter();
        }

        /// <summary>
        /// Hides the base Parameters with the typed collection, whose getIRDBParameters feeds the
        /// remote calls.
        /// </summary>
        public IRDBParameterCollection Parameters
        {
            get
            {
                return _parameterCollection;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get
            {
                return Parameters;
            }
        }

        public override System.Data.UpdateRowSource UpdatedRowSource
        {
            get
            {
                return System.Data.UpdateRowSource.None;
            }
            set
            {
            }
        }
    }
}
