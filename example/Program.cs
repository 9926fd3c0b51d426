// The library against a SQL Server, such as the stand-in of stubs/SqlServer:
//   dotnet run --project example -- "Server=127.0.0.1,14330;User Id=sa;Password=x;"
using System;
using System.Data.SqlClient;
using TSQLmod;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: example <connection string>");
    return 2;
}
string connectionString = args[0];

using (var connection = new SqlConnection(connectionString))
{
    connection.Open();
    // Dropping the table first lets the program be run again against the same database and start
    // from the same two rows.
    new SqlCommand("DROP TABLE IF EXISTS Products", connection).ExecuteNonQuery();
    new SqlCommand("CREATE TABLE Products (Id int NOT NULL, Name nvarchar(50) NOT NULL, Price decimal(10,2) NULL, Added datetime NULL)", connection).ExecuteNonQuery();
    // The m suffix makes each price a decimal, so AddWithValue binds @price as a decimal rather
    // than a float.
    foreach (var (id, name, price) in new[] { (1, "Tea", 3.50m), (2, "Coffee", 4.20m) })
    {
        var insert = new SqlCommand("INSERT INTO Products (Id, Name, Price, Added) VALUES (@id, @name, @price, @added)", connection);
        insert.Parameters.AddWithValue("@id", id);
        insert.Parameters.AddWithValue("@name", name);
        insert.Parameters.AddWithValue("@price", price);
        // DateTime.Today carries no time of day, so both rows get the same midnight value.
        insert.Parameters.AddWithValue("@added", DateTime.Today);
        insert.ExecuteNonQuery();
    }
}

// No transaction was opened above, so each insert was committed as it ran and the rows are in
// place before this point.
var database = new Database(connectionString);
Console.WriteLine("LookUP: " + database.LookUP("select Name from Products order by Id", "Name"));
Console.WriteLine("createCsharpModellClass (printed by the server):");
database.createCsharpModellClass("Products");
Console.WriteLine("generateCSharpClass:");
Console.WriteLine(new ClassCreator(database).generateCSharpClass("select * from Products", "Product"));
return 0;
