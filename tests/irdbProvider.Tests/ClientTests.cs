/*
 * Integration tests drive the low-level irdbcom and IPClient clients against the shared test
 * server. They check query execution, connecting and failover, the database lifecycle, listings,
 * cursors and prepared statements. Most tests connect, load the "sample" database, run calls and
 * compare both the returned tables and the error text left in the out parameter. The file-based
 * tests create their own .sql scripts in the fixture's data folder. They only see those scripts
 * because the server lists and loads databases from the .sql files in that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using irdbProvider.io;
using Xunit;

namespace irdbProvider.Tests
{
    /// <summary>
    /// Classes in the "server" collection share one ServerFixture instance, and xUnit runs them one
    /// after another rather than in parallel, so all of them work on the same server and data
    /// folder.
    /// </summary>
    [Collection("server")]
    public class ClientTests
    {
        private readonly ServerFixture server;

        public ClientTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Builds a connection from the fixture's string plus the extra settings in more, and fails
        /// the test at once if the server refuses it. The database is not loaded here, so each test
        /// calls remoteLoad itself.
        /// </summary>
        private irdbcom Connect(string more)
        {
            irdbcom client = new irdbcom();
            Assert.True(client.remoteConnect(server.ConnectionString(more)));
            return client;
        }

        /// <summary>
        /// Each call has two overloads: without a database name it targets the database from the
        /// connection's irdb setting, and with a name it targets that database explicitly. The test
        /// runs both forms of plain, parameterised and stored-procedure execution.
        /// </summary>
        [Fact]
        public void ExecutesWithAndWithoutTheConnectionsDatabase()
        {
            irdbcom client = Connect("irdb=sample");
            string errors;
            Assert.True(client.remoteLoad(out errors));

            InMemoryTable table = client.remoteExecuteIT("SELECT name FROM customers WHERE id = 2", out errors);
            Assert.Equal("Alan Turing", table.getData(0, 0));
            table = client.remoteExecuteIT("sample", "SELECT count(*) AS n FROM orders", out errors);
            Assert.Equal(4L, table.getColumnBasic("n").getValueObj(0));

            Dictionary<string, ImpVar> parameters = new Dictionary<string, ImpVar>();
            parameters.Add("@id", new ImpVariable<int>(3));
            table = client.remoteExecuteWithParamsIT("SELECT city FROM customers WHERE id = @id", parameters, out errors);
            // Customer 3 has no city, so the single cell comes back flagged as null rather than as
            // a value.
            Assert.True(table.getColumn(0).isRowNull(0));
            table = client.remoteExecuteWithParamsIT("sample", "SELECT name FROM customers WHERE id = @id", parameters, out errors);
            Assert.Equal("Grace Hopper", table.getData(0, 0));

            // The stored procedure binds its parameter by the plain name "customer" with no @
            // prefix. The long value 2 selects one order whose first column is 12, so the result
            // has exactly one row.
            parameters = new Dictionary<string, ImpVar>();
            parameters.Add("customer", new ImpVariable<long>(2));
            table = client.remoteExecuteSPWithParamsIT("orders_of_customer", parameters, out errors);
            Assert.Equal(new object[] { 12, 1 }, new[] { table.getData(0, 0), (object)table.rowCount });
            table = client.remoteExecuteSPWithParamsIT("sample", "orders_of_customer", parameters, out errors);
            Assert.Equal((short)10, table.getData(0, 1));

            // On failure these calls return null instead of throwing, and the reason is left in
            // errors. A database that exists but was never loaded gives the "not loaded" message.
            Assert.Null(client.remoteExecuteIT("other", "SELECT 1", out errors));
            Assert.Equal("Database other is not loaded.", errors);
            // The parameters passed here are left over from the stored-procedure call and are not
            // used by the query; the failure comes from the unknown column, and the server's
            // message is passed through.
            Assert.Null(client.remoteExecuteWithParamsIT("sample", "SELECT nosuch", parameters, out errors));
            Assert.Contains("no such column: nosuch", errors);

            client.remoteDisconnect();
            // After a disconnect the same client reports "Not Connected" rather than throwing.
            Assert.Null(client.remoteExecuteIT("SELECT 1", out errors));
            Assert.Equal("Not Connected", errors);
        }

        [Fact]
        public void SuppressedExceptionsTurnFailuresIntoFalse()
        {
            // Neither string carries the fixture's password. One omits pwd entirely and the other
            // gives a wrong one, so both must fail.
            string noPassword = "host=127.0.0.1;port=" + server.Port;
            string wrongPassword = noPassword + ";pwd=wrong";
            irdbcom client = new irdbcom();
            // By default a failed connect throws a plain Exception. After suppressExceptions the
            // same failures return false.
            Assert.Throws<Exception>(() => client.remoteConnect(noPassword));
            Assert.Throws<Exception>(() => client.remoteConnect(wrongPassword));

            client.suppressExceptions();
            Assert.False(client.remoteConnect(noPassword));
            Assert.False(client.remoteConnect(wrongPassword));
            Assert.True(client.remoteConnect(server.ConnectionString("")));
            // A second connect on a client that is already connected returns false, so a client
            // has to be disconnected before it can be reused.
            Assert.False(client.remoteConnect(server.ConnectionString("")));
            client.remoteDisconnect();
        }

        [Fact]
        public void ClientConnectsFromItsStringAndFailsOverWhenTheHostRefuses()
        {
            bool success;
            // IPClient connects in its constructor and reports the outcome through success. The
            // irdb and autotimeout settings do not stop it from listing databases.
            IPClient direct = new IPClient(server.ConnectionString("irdb=ignored;autotimeout=false"), out success);
            Assert.True(success);
            Assert.Contains("sample", direct.listDatabases());
            direct.close();

            string refusing = "host=127.0.0.2;port=" + server.Port + ";pwd=" + ServerFixture.Password;
            Assert.ThrowsAny<SocketException>(() => new IPClient(refusing, out success));
            IPClient failover = new IPClient(refusing + ";failover_host=127.0.0.1", out success);
            Assert.True(success);
            Assert.Contains("sample", failover.listDatabases());
            failover.close();

            // The later pwd=wrong overrides the correct password earlier in the string. The
            // failover connection then reaches the server but fails login, which sets success to
            // false without throwing.
            new IPClient(refusing + ";failover_host=127.0.0.1;pwd=wrong", out success);
            Assert.False(success);
        }

        [Fact]
        public void DatabaseLoadsReloadsUnloadsAndIsDeleted()
        {
            // Copies the sample script under a new name so the test gets a database it can empty,
            // reload and finally delete without disturbing "sample".
            File.Copy(Path.Combine(server.DataFolder, "sample.sql"), Path.Combine(server.DataFolder, "lifecycle.sql"));
            irdbcom client = Connect("irdb=lifecycle");
            string errors;
            Assert.Equal((int)LoadStatus.NOT_LOADED, client.remoteIsLoading(out errors));
            Assert.True(client.remoteLoad(out errors));
            Assert.Equal((int)LoadStatus.LOADED, client.remoteIsLoading("lifecycle", out errors));

            // Reload rebuilds the database from its script. Deleting all orders takes the count to
            // 0, and the reload brings it back to the script's 4 rows.
            client.remoteExecuteIT("DELETE FROM orders", out errors);
            Assert.Equal(0L, client.remoteExecuteIT("SELECT count(*) FROM orders", out errors).getData(0, 0));
            Assert.True(client.remoteReload(out errors));
            Assert.Equal(4L, client.remoteExecuteIT("SELECT count(*) FROM orders", out errors).getData(0, 0));
            // Reloading a database with no script fails with a generic message rather than naming
            // the database.
            Assert.False(client.remoteReload("nosuch", out errors));
            Assert.Equal("Error Loading Database", errors);

            Assert.True(client.remoteUnload());
            Assert.Equal((int)LoadStatus.NOT_LOADED, client.remoteIsLoading(out errors));
            // After remoteUnload the database is already unloaded, so unloading it again by name
            // returns false.
            Assert.False(client.remoteUnloadDatabase("lifecycle"));
            client.remoteDisconnect();

            bool success;
            IPClient ip = new IPClient(server.ConnectionString(""), out success);
            // deleteDB is called while the database is loaded. It removes the script file, unloads
            // the database and drops it from the listing. The test's own copied file is gone
            // afterwards, and a second delete fails with a "does not exist" message.
            Assert.True(ip.load("lifecycle", out errors));
            Assert.True(ip.deleteDB("lifecycle", out errors));
            Assert.False(File.Exists(Path.Combine(server.DataFolder, "lifecycle.sql")));
            Assert.Equal((int)LoadStatus.NOT_LOADED, ip.isLoading("lifecycle"));
            Assert.DoesNotContain("lifecycle", ip.listDatabases());
            Assert.False(ip.deleteDB("lifecycle", out errors));
            Assert.Equal("Database lifecycle does not exist.", errors);
            ip.close();
        }

        [Fact]
        public void ListingsDescribeDatabasesTablesAndFields()
        {
            // Writes a 23-character script, "CREATE TABLE t (x INT);", that is never loaded. Its
            // stats must show NOT_LOADED, an estimated size of 0 and a current file size of 23
            // bytes.
            File.WriteAllText(Path.Combine(server.DataFolder, "listed.sql"), "CREATE TABLE t (x INT);");
            irdbcom client = Connect("irdb=sample");
            string errors;
            Assert.True(client.remoteLoad(out errors));
            Assert.Contains("listed", client.remoteListDatabases());

            // The detailed listing reports both the file as it was when loaded and the file as it
            // is now. For an unchanged script both sizes equal the file length, and both
            // timestamps equal its last write time in UTC. The load time must fall between that
            // write time and now.
            DBStats[] stats = client.remoteListDatabasesDetailed();
            DBStats sample = stats.Single(s => s.dbName == "sample");
            FileInfo script = new FileInfo(Path.Combine(server.DataFolder, "sample.sql"));
            Assert.Equal(LoadStatus.LOADED, sample.loadStatus);
            Assert.Equal(script.Length, sample.loadedFileSize);
            Assert.Equal(script.Length, sample.currentFileSize);
            Assert.Equal(script.LastWriteTimeUtc, sample.loadedFileCreated);
            Assert.Equal(script.LastWriteTimeUtc, sample.currentFileCreated);
            Assert.InRange(sample.loadedTime, script.LastWriteTimeUtc, DateTime.UtcNow);
            Assert.True(sample.estimatedSize > 0);
            DBStats listed = stats.Single(s => s.dbName == "listed");
            Assert.Equal(LoadStatus.NOT_LOADED, listed.loadStatus);
            Assert.Equal(0, listed.estimatedSize);
            Assert.Equal(23, listed.currentFileSize);

            Assert.Equal(new object[] { "customers", "orders" }, client.remoteListTables());
            Assert.Equal(new object[] { "customers", "orders" }, client.remoteListTables("sample"));
            // Tables can only be listed for a loaded database, so the unloaded "listed" database
            // gives null.
            Assert.Null(client.remoteListTables("listed"));

            // remoteListFields returns the column names and appends each column's type to the list
            // it is given, in the same order. The list is cleared between calls so the types of
            // the second table do not follow those of the first.
            List<DataTypes> types = new List<DataTypes>();
            Assert.Equal(new object[] { "id", "name", "city", "joined", "active", "credit", "ref" }, client.remoteListFields("sample", "customers", types));
            Assert.Equal(new[] { DataTypes.INT32, DataTypes.STRING, DataTypes.STRING, DataTypes.DATETIME, DataTypes.BOOLEAN, DataTypes.DECIMAL, DataTypes.GUID }, types);
            types.Clear();
            Assert.Equal(10, client.remoteListFields("sample", "orders", types).Length);
            Assert.Equal(new[] { DataTypes.INT32, DataTypes.INT32, DataTypes.INT16, DataTypes.BYTE, DataTypes.DECIMAL, DataTypes.SINGLE, DataTypes.DOUBLE, DataTypes.INT64, DataTypes.BYTE_ARRAY, DataTypes.STRING }, types);
            Assert.Null(client.remoteListFields("sample", "nosuch"));
            client.remoteDisconnect();
        }

        [Fact]
        public void CursorIsFetchedInRangesUntilClosed()
        {
            irdbcom client = Connect("irdb=sample");
            string errors;
            string cursor;
            Assert.True(client.remoteLoad(out errors));
            // Creating a cursor returns a header table whose rowCount is the full result size (4
            // customers), plus .NET type names for the columns. The rows themselves are fetched
            // afterwards.
            InMemoryTable header = client.remoteCreateCursorIT("SELECT id, name FROM customers ORDER BY id", out cursor, out errors);
            Assert.Equal(4, header.rowCount);
            Assert.Equal(new[] { "System.Int32", "System.String" }, header.getDatatypes());

            InMemoryTable first = client.remoteFetchFromCursorIT(cursor, 0, 2, out errors);
            Assert.Equal(2, first.rowCount);
            Assert.Equal(new object[] { 1, "Alan Turing" }, new[] { first.getData(0, 0), first.getData(1, 1) });
            // A fetch is given a start position. Starting at 2 with a bound of 10 past the end
            // returns only the 2 remaining rows, ids 3 and 4.
            InMemoryTable rest = client.remoteFetchFromCursorIT("sample", cursor, 2, 10, out errors);
            Assert.Equal(2, rest.rowCount);
            Assert.Equal(new object[] { 3, "Edsger Dijkstra" }, new[] { rest.getData(0, 0), rest.getData(1, 1) });

            Assert.True(client.remoteCloseCursorIT(cursor, out errors));
            // Once closed, a cursor can no longer be fetched or closed again. Each attempt returns
            // null or false and gives its own message naming the cursor.
            Assert.Null(client.remoteFetchFromCursorIT(cursor, 0, 2, out errors));
            Assert.Equal("Could not find fetch from cursor " + cursor, errors);
            Assert.False(client.remoteCloseCursorIT("sample", cursor, out errors));
            Assert.Equal("No cursor named " + cursor + ".", errors);
            Assert.Null(client.remoteCreateCursorIT("SELECT nosuch", out cursor, out errors));
            Assert.Contains("no such column: nosuch", errors);
            client.remoteDisconnect();
        }

        [Fact]
        public void PreparedStatementRunsWithEachSetOfValuesUntilDropped()
        {
            bool success;
            string errors;
            string statement;
            string cursor;
            int count;
            IPClient ip = new IPClient(server.ConnectionString(""), out success);
            Assert.True(ip.load("sample", out errors));
            // The '?' inside quotes is a string literal and not a placeholder, so the statement
            // reports 2 parameters: the lower id bound and the LIMIT. The values are later passed
            // as strings in that order.
            InMemoryTable header = ip.prepareStatement("sample", "SELECT id, name FROM customers WHERE id >= ? AND name <> '?' ORDER BY id LIMIT ?", out statement, out count, out errors);
            Assert.Equal(2, count);
            Assert.Equal(new[] { "System.Int32", "System.String" }, header.getDatatypes());

            // With id >= 2 and LIMIT 1 only customer 2 comes back. With id >= 3 and LIMIT 5 the
            // rows are ids 3 and 4, so row 1 holds customer 4.
            InMemoryTable rows = ip.statementExecute("sample", statement, new List<string> { "2", "1" }, out errors);
            Assert.Equal(1, rows.rowCount);
            Assert.Equal("Alan Turing", rows.getData(0, 1));
            rows = ip.statementExecute("sample", statement, new List<string> { "3", "5" }, out errors);
            Assert.Equal(2, rows.rowCount);
            Assert.Equal("Edsger Dijkstra", rows.getData(1, 1));

            // A cursor over the statement with id >= 1 and LIMIT 3 holds 3 rows. A fetch starting
            // at 1 returns ids 2 and 3, so its row 1 is customer 3.
            header = ip.statementCreateCursor("sample", statement, new List<string> { "1", "3" }, out cursor, out errors);
            Assert.Equal(3, header.rowCount);
            Assert.Equal("Grace Hopper", ip.fetchFromCursor("sample", cursor, 1, 3).getData(1, 1));

            // Dropping removes the statement for good: executing it afterwards names the missing
            // statement, and dropping it a second time returns false.
            Assert.True(ip.dropStatement("sample", statement, out errors));
            Assert.Null(ip.statementExecute("sample", statement, new List<string> { "1", "1" }, out errors));
            Assert.Equal("No statement named " + statement + ".", errors);
            Assert.False(ip.dropStatement("sample", statement, out errors));
            Assert.Null(ip.prepareStatement("sample", "SELECT nosuch", out statement, out count, out errors));
            Assert.Contains("no such column: nosuch", errors);
            ip.close();
        }
    }
}
