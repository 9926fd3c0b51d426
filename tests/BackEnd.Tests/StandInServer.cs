using System;
using System.Data.SqlClient;
using System.IO;
using SqlServer;

/// <summary>The SQL Server stand-in of stubs/SqlServer, in this process, on a free port and a new database file.</summary>
public sealed class StandInServer : IDisposable
{
    private readonly string file = Path.GetTempFileName();
    private readonly TdsServer server;

    public StandInServer()
    {
        server = new TdsServer(0, file);
        server.Start();
        ConnectionString = $"Server=127.0.0.1,{server.Port};User Id=sa;Password=x;";
    }

    public string ConnectionString { get; }

    /// <summary>Runs sql through SqlClient, its values sent as parameters.</summary>
    public void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new SqlConnection(ConnectionString);
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        server.Stop();
        File.Delete(file);
    }
}
