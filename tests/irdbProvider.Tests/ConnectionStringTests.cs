/*
 * Tests how connection strings are parsed, both through IRDBConnection.DataSource and through
 * irdbcom.parseConnString. They cover key case, whitespace, duplicate keys, values that contain
 * '=', and the rule that a string without credentials is rejected.
 */
using System;
using irdbProvider;
using irdbProvider.io;
using Xunit;

namespace irdbProvider.Tests
{
    public class ConnectionStringTests
    {
        [Fact]
        public void DataSourceReadsTheHostOnlyFromAStringWithAPassword()
        {
            IRDBConnection conn = new IRDBConnection();
            Assert.Equal("localhost", conn.DataSource);

            conn.ConnectionString = " HOST = db1 ; Pwd = secret ";
            Assert.Equal("db1", conn.DataSource);

            // The last duplicate key wins (db2). A value may itself contain '=', and a segment
            // with no '=' is skipped rather than rejected.
            conn.ConnectionString = "host=db1;host=db2;pwd=a=b;nokey";
            Assert.Equal("db2", conn.DataSource);

            // A string without credentials is not applied, so DataSource falls back to
            // "localhost". Either pwd or windowsauth=true counts as a credential, and the value
            // "true" is matched case-sensitively, so "TRUE" does not.
            conn.ConnectionString = "host=db1;username=u";
            Assert.Equal("localhost", conn.DataSource);

            conn.ConnectionString = "host=db1;windowsauth=true";
            Assert.Equal("db1", conn.DataSource);
            conn.ConnectionString = "host=db1;windowsauth=TRUE";
            Assert.Equal("localhost", conn.DataSource);
        }

        [Fact]
        public void ParseRefusesAStringWithoutPasswordAndKeepsTheEarlierSettings()
        {
            irdbcom client = new irdbcom();
            Assert.Throws<Exception>(() => client.parseConnString("host=h;irdb=one"));

            client.suppressExceptions();
            // A rejected string leaves the client's earlier settings unchanged, so after the
            // failure no database has been set.
            Assert.False(client.parseConnString("host=h;irdb=one"));
            Assert.False(client.isDatabaseSet());

            // Both irdb and Database name the database, and the later key wins. A later rejected
            // string changes neither the database nor the host.
            Assert.True(client.parseConnString("pwd=x;irdb=one;Database=two"));
            Assert.Equal("two", client.getRemoteDatabase());
            Assert.False(client.parseConnString("host=other;irdb=three"));
            Assert.Equal("two", client.getRemoteDatabase());
            Assert.Equal("localhost", client.getRemoteHost());

            // A non-numeric port throws FormatException even though exceptions are suppressed.
            Assert.Throws<FormatException>(() => client.parseConnString("port=abc;pwd=x"));
        }
    }
}
