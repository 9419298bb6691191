// Stand-in for the host's SQL Server, which cannot be had here: a TDS 7.4 server speaking as much of
// the protocol as the managed SqlClient of Mono uses (PRELOGIN, LOGIN7, SQL batch, RPC sp_executesql,
// transaction manager requests), running each statement on an SQLite database held in memory and
// built at start from db/schema.sql and the seed file.
// Usage: SqlServer <schema.sql> <seed.sql> [port]
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

const string Database = "Data Source=evralix;Mode=Memory;Cache=Shared";
// Kept open so that the shared in-memory database lives as long as the server.
var keeper = new SqliteConnection(Database);
keeper.Open();
foreach (string file in args.Take(2))
{
    using var command = keeper.CreateCommand();
    command.CommandText = File.ReadAllText(file);
    command.ExecuteNonQuery();
}

var listener = new TcpListener(IPAddress.Loopback, args.Length > 2 ? int.Parse(args[2]) : 1433);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on {listener.LocalEndpoint}");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() =>
    {
        try
        {
            using var session = new SqlServerStub.TdsSession(client.GetStream(), Database);
            session.Run();
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException)
        {
        }
        finally
        {
            client.Dispose();
        }
    });
}
