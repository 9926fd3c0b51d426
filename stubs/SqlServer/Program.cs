// A stand-in for Microsoft SQL Server, which can't be had here.
// Usage: dotnet run --project stubs/SqlServer -- <port> <database file>
using SqlServer;

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: SqlServer <port> <database file>");
    return 2;
}
var server = new TdsServer(port, args[1]);
server.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, data in {args[1]}");
Thread.Sleep(Timeout.Infinite);
return 0;
