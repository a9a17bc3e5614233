/*
 * Tests drive the ADO.NET-style classes (IRDBConnection, IRDBCommand, the data reader,
 * IRDBDataAdapter and IRDBFactory) against the shared test server. Opening a connection logs in
 * and loads the database named in the connection string. Commands created from that connection
 * then run SQL or stored procedures, and their results are read through the reader, ExecuteScalar,
 * a DataSet or schema tables. Failures reach the caller as exceptions carrying the server's
 * message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using irdbProvider;
using Xunit;

namespace irdbProvider.Tests
{
    [Collection("server")]
    public class ProviderTests
    {
        private readonly ServerFixture server;

        public ProviderTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Open, unlike the low-level clients, both logs in and loads the named database, so
        /// commands can be run at once.
        /// </summary>
        private IRDBConnection Open(string more)
        {
            IRDBConnection conn = new IRDBConnection();
            conn.ConnectionString = server.ConnectionString(more);
            conn.Open();
            return conn;
        }

        private static IRDBCommand Command(IRDBConnection conn, string sql)
        {
            IRDBCommand cmd = (IRDBCommand)conn.CreateCommand();
            cmd.CommandText = sql;
            return cmd;
        }

        [Fact]
        public void OpenLogsInAndLoadsTheNamedDatabase()
        {
            IRDBConnection conn = Open("database=sample");
            Assert.Equal(ConnectionState.Open, conn.State);
            Assert.Equal("127.0.0.1", conn.DataSource);
            Assert.Equal(4L, Command(conn, "SELECT count(*) FROM customers").ExecuteScalar());
            conn.Close();
            Assert.Equal(ConnectionState.Closed, conn.State);
            // Close disconnects the underlying client, and the client then answers with null
            // instead of a listing.
            Assert.Null(conn.getIRDBClient().remoteListDatabases());

            // The test expects a port value 65536 above the fixture's port, together with
            // autotimeout=true, still to reach the same server.
            conn.ConnectionString = "host=127.0.0.1;port=" + (server.Port + 65536) + ";pwd=" + ServerFixture.Password + ";autotimeout=true";
            conn.Open();
            Assert.Contains("sample", conn.getIRDBClient().remoteListDatabases());
            conn.Close();
        }

        [Fact]
        public void OpenRefusesMissingOrWrongPasswordAndAnUnknownDatabase()
        {
            IRDBConnection conn = new IRDBConnection();
            conn.ConnectionString = "host=127.0.0.1;port=" + server.Port + ";database=sample";
            // Each refusal throws a plain Exception whose message says why: a missing password is
            // caught before login, while a wrong password or an unknown user gets the server's
            // login message.
            Assert.Contains("No password", Assert.Throws<Exception>(() => conn.Open()).Message);

            conn.ConnectionString = "host=127.0.0.1;port=" + server.Port + ";pwd=wrong";
            Assert.Contains("Invalid Username/Password", Assert.Throws<Exception>(() => conn.Open()).Message);

            conn.ConnectionString = server.ConnectionString("username=other");
            Assert.Contains("Invalid Username/Password", Assert.Throws<Exception>(() => conn.Open()).Message);

            conn = new IRDBConnection();
            conn.ConnectionString = server.ConnectionString("irdb=nosuch");
            // An unknown database fails at load time, after login has succeeded, with the generic
            // load message.
            Assert.Equal("Error Loading Database", Assert.Throws<Exception>(() => conn.Open()).Message);
        }

        [Fact]
        public void ReaderGivesEveryTypeOfTheResult()
        {
            IRDBConnection conn = Open("database=sample");
            // The join returns 14 columns that cover every supported type, one order per row in id
            // order. The columns are the customer's name, joined date, active flag, credit and
            // guid, followed by the order's fields.
            DbDataReader reader = Command(conn, "SELECT c.name, c.joined, c.active, c.credit, c.ref, o.id, o.quantity, o.priority, o.total, o.weight, o.discount, o.serial, o.note, o.label FROM orders o JOIN customers c ON c.id = o.customer_id ORDER BY o.id").ExecuteReader();

            Assert.True(reader.HasRows);
            Assert.Equal(14, reader.FieldCount);
            Assert.Equal("joined", reader.GetName(1));
            // Name lookup ignores case ("ID" finds o.id at 5). GetOrdinal returns -1 for an
            // unknown name, while the name indexer throws.
            Assert.Equal(5, reader.GetOrdinal("ID"));
            Assert.Equal(-1, reader.GetOrdinal("nosuch"));
            Assert.Equal(typeof(DateTime), reader.GetFieldType(1));
            Assert.Equal(typeof(byte[]), reader.GetFieldType(13));
            Assert.Equal("System.Decimal", reader.GetDataTypeName(3));

            Assert.True(reader.Read());
            Assert.Equal("Ada Lovelace", reader.GetString(0));
            Assert.Equal(new DateTime(2021, 3, 4, 9, 30, 0), reader.GetDateTime(1));
            Assert.True(reader.GetBoolean(2));
            Assert.Equal(1500.25m, reader.GetDecimal(3));
            Assert.Equal(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), reader.GetGuid(4));
            Assert.Equal(10, reader.GetInt32(5));
            Assert.Equal((short)3, reader.GetInt16(6));
            Assert.Equal((byte)1, reader.GetByte(7));
            Assert.Equal(59.97m, reader.GetDecimal(8));
            Assert.Equal(1.5f, reader.GetFloat(9));
            Assert.Equal(0.1, reader.GetDouble(10));
            Assert.Equal(9000000001L, reader.GetInt64(11));
            Assert.Equal("first order", reader["NOTE"]);
            Assert.Equal(new DateTime(2021, 3, 4, 9, 30, 0), reader["joined"]);
            // Column 13 is the byte[] label, returned as a byte array whether it is read by
            // position or by name.
            Assert.Equal(new byte[] { 0xCA, 0xFE }, Assert.IsType<byte[]>(reader[13]));
            Assert.Equal(new byte[] { 0xCA, 0xFE }, Assert.IsType<byte[]>(reader["label"]));
            Assert.Throws<Exception>(() => reader["nosuch"]);

            Assert.True(reader.Read());
            // The second order has no note, so it reads as DBNull by position, by name and through
            // IsDBNull.
            Assert.True(reader.IsDBNull(12));
            Assert.Equal(DBNull.Value, reader[12]);
            Assert.Equal(DBNull.Value, reader["note"]);
            object[] values = new object[14];
            Assert.Equal(14, reader.GetValues(values));
            Assert.Equal(new object[] { "Ada Lovelace", 11, 19.99m, 9000000002L }, new[] { values[0], values[5], values[8], values[11] });

            Assert.True(reader.Read());
            Assert.True(reader.Read());
            Assert.True(reader.IsDBNull(9));
            // HasRows reports whether rows remain beyond the current one. It is false once the
            // fourth and last row has been read, and the next Read returns false.
            Assert.False(reader.HasRows);
            Assert.False(reader.Read());

            DataTable schema = reader.GetSchemaTable();
            Assert.Equal("credit", schema.Rows[3]["ColumnName"]);
            Assert.Equal(typeof(decimal), schema.Rows[3]["DataType"]);
            // The schema table keeps one row per result column with its name, its .NET type and a
            // size. The size of the string column 0 is 128.
            Assert.Equal(128, schema.Rows[0]["ColumnSize"]);

            List<string> names = new List<string>();
            // The reader can also be enumerated with foreach, which gives one IDataRecord per row.
            foreach (IDataRecord record in Command(conn, "SELECT name FROM customers ORDER BY id").ExecuteReader())
            {
                names.Add(record.GetString(0));
            }
            Assert.Equal(new[] { "Ada Lovelace", "Alan Turing", "Grace Hopper", "Edsger Dijkstra" }, names);

            Exception bad = Assert.Throws<Exception>(() => Command(conn, "SELECT * FROM nosuch").ExecuteReader());
            Assert.Contains("no such table: nosuch", bad.Message);
            conn.Close();
        }

        [Fact]
        public void ColumnsWithManyDistinctValuesComeBackWhole()
        {
            IRDBConnection conn = Open("database=sample");
            // The recursive query produces 70000 rows. Column x has a distinct value on every row,
            // few takes only 300 values, and text is NULL whenever x % 7 = 3 (for example x = 3 is
            // NULL and x = 4 is "v4"). Every value is checked so that large, repetitive and
            // null-scattered columns all come back intact.
            DbDataReader reader = Command(conn, "WITH RECURSIVE n(x) AS (SELECT 0 UNION ALL SELECT x + 1 FROM n WHERE x < 69999) SELECT x, x % 300 AS few, CASE WHEN x % 7 = 3 THEN NULL ELSE 'v' || x END AS text FROM n").ExecuteReader();
            long rows = 0;
            while (reader.Read())
            {
                Assert.Equal(rows, reader.GetInt64(0));
                Assert.Equal(rows % 300, reader.GetInt64(1));
                Assert.Equal(rows % 7 == 3 ? DBNull.Value : "v" + rows, reader.GetValue(2));
                rows++;
            }
            Assert.Equal(70000, rows);
            conn.Close();
        }

        [Fact]
        public void ParametersAreSentAsTypedVariables()
        {
            IRDBConnection conn = Open("database=sample");
            // Each parameter is sent as a typed variable of its .NET type: int, long, decimal,
            // double, DateTime and bool. The null @city makes "@city IS NULL" true, so customers 1
            // and 3 match.
            IRDBCommand cmd = Command(conn, "SELECT name FROM customers WHERE id >= @minId AND id < @big AND credit >= @minCredit AND credit < @maxCredit AND joined < @before AND active = @active AND (city = @city OR @city IS NULL) ORDER BY id");
            cmd.Parameters.AddWithValue("@minId", 1);
            cmd.Parameters.AddWithValue("@city", null);
            cmd.Parameters.AddWithValue("@big", 5000000000L);
            cmd.Parameters.AddWithValue("@minCredit", 100m);
            cmd.Parameters.AddWithValue("@maxCredit", 2000.0);
            cmd.Parameters.AddWithValue("@before", new DateTime(2024, 1, 1));
            cmd.Parameters.AddWithValue("@active", true);
            DbDataReader reader = cmd.ExecuteReader();
            Assert.True(reader.Read());
            Assert.Equal("Ada Lovelace", reader.GetString(0));
            Assert.True(reader.Read());
            Assert.Equal("Grace Hopper", reader.GetString(0));
            Assert.False(reader.Read());

            // Changing only the parameter's value and running the same command again narrows the
            // result to customer 1, whose name ExecuteScalar returns.
            cmd.Parameters["@city"].Value = "London";
            Assert.Equal("Ada Lovelace", cmd.ExecuteScalar());
            conn.Close();
        }

        [Fact]
        public void StoredProcedureRunsWithItsParameters()
        {
            IRDBConnection conn = Open("database=sample");
            // With CommandType.StoredProcedure, CommandText is the procedure name. Customer 1 has
            // two orders, ids 10 and 11, and the second costs 19.99.
            IRDBCommand cmd = Command(conn, "orders_of_customer");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("customer", 1);
            DbDataReader reader = cmd.ExecuteReader();
            Assert.True(reader.Read());
            Assert.Equal(10, reader.GetInt32(0));
            Assert.True(reader.Read());
            Assert.Equal(19.99m, reader.GetDecimal(2));
            Assert.False(reader.Read());

            cmd.CommandText = "nosuch";
            // An unknown procedure fails with a message that names nosuch.sql.
            Assert.Contains("nosuch.sql", Assert.Throws<Exception>(() => cmd.ExecuteReader()).Message);
            conn.Close();
        }

        [Fact]
        public void ScalarIsTheFirstValueOrDBNull()
        {
            IRDBConnection conn = Open("database=sample");
            // ExecuteScalar returns the first column of the first row, here the name of customer
            // 2, and DBNull.Value when there are no rows.
            Assert.Equal("Alan Turing", Command(conn, "SELECT name, city FROM customers WHERE id >= 2 ORDER BY id").ExecuteScalar());
            Assert.Equal(DBNull.Value, Command(conn, "SELECT name FROM customers WHERE id > 99").ExecuteScalar());
            conn.Close();
        }

        [Fact]
        public void AdapterFillsADataSet()
        {
            IRDBConnection conn = Open("database=sample");
            // The LEFT JOIN leaves out order 11, so each of the 4 customers gets one row. Customer
            // 2 has no label, and customer 4's credit is null; both show as DBNull in the filled
            // table.
            IRDBDataAdapter adapter = new IRDBDataAdapter(Command(conn, "SELECT c.id, c.name, c.joined, c.credit, o.label FROM customers c LEFT JOIN orders o ON o.customer_id = c.id AND o.id <> 11 ORDER BY c.id"));
            DataSet dataSet = new DataSet();
            Assert.Equal(1, adapter.Fill(dataSet));
            DataTable table = dataSet.Tables[0];
            Assert.Equal(4, table.Rows.Count);
            Assert.Equal("Grace Hopper", table.Rows[2]["name"]);
            Assert.Equal(new DateTime(2022, 11, 20, 14, 0, 0), table.Rows[1]["joined"]);
            Assert.Equal(DBNull.Value, table.Rows[3]["credit"]);
            Assert.Equal(new byte[] { 0xCA, 0xFE }, table.Rows[0]["label"]);
            Assert.Equal(DBNull.Value, table.Rows[1]["label"]);
            conn.Close();
        }

        [Fact]
        public void SchemaListsCollectionsTablesAndDatabases()
        {
            IRDBConnection conn = new IRDBConnection();
            // Before Open only the metadata listing works: it returns 3 collections, a Tables
            // request throws, and GetSchema() without a name returns null.
            Assert.Equal(3, conn.GetSchema("MetaDataCollections").Rows.Count);
            Assert.Throws<Exception>(() => conn.GetSchema("Tables"));
            Assert.Null(conn.GetSchema());

            conn = Open("database=sample");
            // Collection names ignore case ("tables" and "Databases"). Each table row holds the
            // database, table name and table type.
            DataTable tables = conn.GetSchema("tables");
            Assert.Equal(2, tables.Rows.Count);
            Assert.Equal(new object[] { "sample", "customers", "BASE TABLE" }, tables.Rows[0].ItemArray);
            Assert.Equal("orders", tables.Rows[1]["Table_Name"]);
            DataTable databases = conn.GetSchema("Databases");
            Assert.Contains(databases.Rows.Cast<DataRow>(), row => (string)row["DatabaseName"] == "sample");
            conn.Close();
        }

        [Fact]
        public void RegisteredFactoryConnectsAndQueries()
        {
            // The factory is registered under an invariant name, and the connection, command and
            // parameter are all created through the generic DbProviderFactory API. The parameter
            // is named "id" without the @ used in the SQL.
            DbProviderFactories.RegisterFactory("irdbProvider", typeof(IRDBFactory));
            DbProviderFactory factory = DbProviderFactories.GetFactory("irdbProvider");
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = server.ConnectionString("irdb=sample");
            conn.Open();
            DbCommand cmd = factory.CreateCommand();
            cmd.Connection = conn;
            cmd.CommandText = "SELECT city FROM customers WHERE id = @id";
            DbParameter id = cmd.CreateParameter();
            id.ParameterName = "id";
            id.Value = 2;
            cmd.Parameters.Add(id);
            Assert.Equal("Manchester", cmd.ExecuteScalar());
            conn.Close();
        }
    }
}
