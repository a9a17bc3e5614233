// Runs one query through the provider model and prints its rows tab-separated.
// usage: Example "<connection string>" "<sql>" [name=value ...]
using System;
using System.Data.Common;
using irdbProvider;

/// <summary>
/// Registers the provider's factory, looks it up again by the same invariant name, and drives it
/// through the generic DbConnection, DbCommand and DbDataReader types, printing a header of column
/// names before the rows. Too few arguments give exit code 2 and reading all rows gives 0.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example \"<connection string>\" \"<sql>\" [name=value ...]");
            return 2;
        }
        // GetFactory only finds names registered beforehand; without this call it throws
        // ArgumentException.
        DbProviderFactories.RegisterFactory("irdbProvider", IRDBFactory.Instance);
        DbProviderFactory factory = DbProviderFactories.GetFactory("irdbProvider");
        using DbConnection connection = factory.CreateConnection();
        connection.ConnectionString = args[0];
        connection.Open();
        DbCommand command = connection.CreateCommand();
        command.CommandText = args[1];
        for (int i = 2; i < args.Length; i++)
        {
            DbParameter parameter = command.CreateParameter();
            // The split is at the first '=', so "a=b=c" gives name "a" and value "b=c"; an
            // argument with no '=' makes IndexOf return -1, and Substring(0, -1) throws.
            parameter.ParameterName = args[i].Substring(0, args[i].IndexOf('='));
            parameter.Value = args[i].Substring(args[i].IndexOf('=') + 1);
            command.Parameters.Add(parameter);
        }
        using DbDataReader reader = command.ExecuteReader();
        string[] names = new string[reader.FieldCount];
        for (int i = 0; i < names.Length; i++)
        {
            names[i] = reader.GetName(i);
        }
        Console.WriteLine(string.Join("\t", names));
        // One buffer serves every row: GetValues overwrites it on each Read.
        object[] values = new object[reader.FieldCount];
        while (reader.Read())
        {
            reader.GetValues(values);
            Console.WriteLine(string.Join("\t", values));
        }
        return 0;
    }
}
