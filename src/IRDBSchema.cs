/*
 * Builds the DataTables returned for schema requests. GetMetadata lists the three collections
 * described, and the Tables and Databases collections each declare one restriction and one
 * identifier part. GetDatabases and GetTables fill a table from the name arrays returned by the
 * remote client, converting each entry with ToString. Each table row is tagged with the client's
 * current database as its catalog and typed as a base table, because the database name is read
 * once and applied to all rows.
 */
using System;
using System.Data;
using System.Data.Common;

namespace irdbProvider
{
    using irdbProvider.io;

    class IRDBSchema
    {
        public static DataTable GetMetadata()
        {
            DataTable tDesignTable = new DataTable();
            tDesignTable.Columns.Add("CollectionName", typeof(System.String));
            tDesignTable.Columns.Add("NumberOfRestrictions", typeof(System.Int32));
            tDesignTable.Columns.Add("NumberOfIdentifierParts", typeof(System.Int32));
          
            DataRow dr = tDesignTable.NewRow();

            dr["CollectionName"] = "MetaDataCollections";
            dr["NumberOfRestrictions"] = 0;
            dr["NumberOfIdentifierParts"] =  0;
            tDesignTable.Rows.Add(dr);

             dr = tDesignTable.NewRow();

            dr["CollectionName"] = "Tables";
            dr["NumberOfRestrictions"] = 1;
            dr["NumberOfIdentifierParts"] =  1;
            tDesignTable.Rows.Add(dr);

            dr = tDesignTable.NewRow();

            dr["CollectionName"] = "Databases";
            dr["NumberOfRestrictions"] = 1;
            dr["NumberOfIdentifierParts"] = 1;
            tDesignTable.Rows.Add(dr);
           
            return tDesignTable;
        }

        public static DataTable GetDatabases(irdbcom irClient)
        {
            DataTable designTable = new DataTable();
            designTable.Columns.Add("DatabaseName", typeof(System.String));

            Object[] dbnames = irClient.remoteListDatabases();
            
            foreach (Object name in dbnames)
            {
                DataRow row = designTable.NewRow();
                row["DatabaseName"] = name.ToString();
                designTable.Rows.Add(row);
            }
            return designTable;
        }
        
        public static DataTable GetTables(irdbcom irClient)
        {
            DataTable designTable = new DataTable();
            designTable.Columns.Add("Table_Catalog", typeof(System.String));
            designTable.Columns.Add("Table_Name", typeof(System.String));
            designTable.Columns.Add("Table_Type", typeof(System.String));
          
            Object[] tablenames = irClient.remoteListTables();
            String dbname = irClient.getCurrentRemoteDatabase();
            foreach (Object name in tablenames)
            {
                DataRow dr = designTable.NewRow();
                dr["Table_Catalog"] = dbname;
                dr["Table_Name"] = name.ToString();
                dr["Table_Type"] = "BASE TABLE";
                designTable.Rows.Add(dr);
            }
            return designTable;
        }

    }
}
