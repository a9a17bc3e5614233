using System;
using System.Collections.Generic;
using System.Net.Sockets;
using irdbProvider.io;
using Xunit;

namespace irdbProvider.Tests
{
    [Collection("server")]
    public class ClientTests
    {
        private readonly ServerFixture server;

        public ClientTests(ServerFixture server)
        {
            this.server = server;
        }

        private irdbcom Connect(string more)
        {
            irdbcom client = new irdbcom();
            Assert.True(client.remoteConnect(server.ConnectionString(more)));
            return client;
        }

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
            Assert.True(table.getColumn(0).isRowNull(0));
            table = client.remoteExecuteWithParamsIT("sample", "SELECT name FROM customers WHERE id = @id", parameters, out errors);
            Assert.Equal("Grace Hopper", table.getData(0, 0));

            parameters = new Dictionary<string, ImpVar>();
            parameters.Add("customer", new ImpVariable<long>(2));
            table = client.remoteExecuteSPWithParamsIT("orders_of_customer", parameters, out errors);
            Assert.Equal(new object[] { 12, 1 }, new[] { table.getData(0, 0), (object)table.rowCount });
            table = client.remoteExecuteSPWithParamsIT("sample", "orders_of_customer", parameters, out errors);
            Assert.Equal((short)10, table.getData(0, 1));

            Assert.Null(client.remoteExecuteIT("other", "SELECT 1", out errors));
            Assert.Equal("Database other is not loaded.", errors);
            Assert.Null(client.remoteExecuteWithParamsIT("sample", "SELECT nosuch", parameters, out errors));
            Assert.Contains("no such column: nosuch", errors);

            client.remoteDisconnect();
            Assert.Null(client.remoteExecuteIT("SELECT 1", out errors));
            Assert.Equal("Not Connected", errors);
        }

        [Fact]
        public void SuppressedExceptionsTurnFailuresIntoFalse()
        {
            string noPassword = "host=127.0.0.1;port=" + server.Port;
            string wrongPassword = noPassword + ";pwd=wrong";
            irdbcom client = new irdbcom();
            Assert.Throws<Exception>(() => client.remoteConnect(noPassword));
            Assert.Throws<Exception>(() => client.remoteConnect(wrongPassword));

            client.suppressExceptions();
            Assert.False(client.remoteConnect(noPassword));
            Assert.False(client.remoteConnect(wrongPassword));
            Assert.True(client.remoteConnect(server.ConnectionString("")));
            Assert.False(client.remoteConnect(server.ConnectionString("")));
            client.remoteDisconnect();
        }

        [Fact]
        public void ClientConnectsFromItsStringAndFailsOverWhenTheHostRefuses()
        {
            bool success;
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

            new IPClient(refusing + ";failover_host=127.0.0.1;pwd=wrong", out success);
            Assert.False(success);
        }
    }
}
