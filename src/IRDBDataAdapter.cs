/*
 * Fills a DataSet from a single select command by loading its reader into one new DataTable. The
 * insert, update, delete, mapping and schema members throw NotImplementedException.
 */
using System;

using System.Data;
using System.Data.Common;

namespace irdbProvider
{
    /// <summary>
    /// IDbDataAdapter and IDataAdapter are listed again here, so calls made through those
    /// interfaces map to the public members below, which hide the DbDataAdapter members of the same
    /// names. Calls through a DbDataAdapter reference reach the base members instead.
    /// </summary>
    public class IRDBDataAdapter : DbDataAdapter, System.Data.IDbDataAdapter, System.Data.IDataAdapter
    {
        #region IDbDataAdapter

        public IDbCommand SelectCommand { get; set; }

        public IDbCommand InsertCommand
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public IDbCommand UpdateCommand
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public IDbCommand DeleteCommand
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }


        public MissingMappingAction MissingMappingAction
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public MissingSchemaAction MissingSchemaAction
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public ITableMappingCollection TableMappings
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Fill runs this command's ExecuteReader, so the command needs CommandText and Connection
        /// set by then or Fill fails.
        /// </summary>
        public IRDBDataAdapter(IDbCommand command)
        {
            SelectCommand = command;
        }

        public int Fill(DataSet dataSet)
        {
            DataTable dt = new DataTable();
            // The whole result is loaded into a fresh table and added to the set, and the return
            // is 1 whatever the number of rows.
            dt.Load(SelectCommand.ExecuteReader());
            dataSet.Tables.Add(dt);
            return 1;
        }


        public DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType)
        {
            throw new NotImplementedException();
        }

        public IDataParameter[] GetFillParameters()
        {
            throw new NotImplementedException();
        }

        public int Update(DataSet dataSet)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
