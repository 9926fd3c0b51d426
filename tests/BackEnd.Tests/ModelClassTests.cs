/*
 * Tests the generators that turn table or query columns into C# and Visual Basic classes. The
 * constructor recreates an Orders table with nullable and non-null int, datetime, nvarchar, float,
 * real, timestamp and nchar columns, plus a column name containing a space.
 * createCsharpModellClass writes its code to the console, so Printed captures it through a
 * redirected Console.Out. ClassCreator returns its code as strings and fills a schema table passed
 * by reference.
 */
using System;
using System.Data;
using System.IO;
using TSQLmod;
using Xunit;

public class ModelClassTests : IClassFixture<StandInServer>
{
    private readonly StandInServer server;

    public ModelClassTests(StandInServer server)
    {
        this.server = server;
        server.Execute("DROP TABLE IF EXISTS Orders");
        server.Execute("CREATE TABLE Orders (Id int NOT NULL, Shipped datetime NULL, [Customer Name] nvarchar(50), Weight float NOT NULL, Ratio real NULL, Version timestamp NOT NULL, Code nchar(3) NOT NULL)");
    }

    private string Printed(Action print)
    {
        // Console.Out is shared by the whole process, so the original writer is restored in
        // finally even if print throws; otherwise later console output would keep going into this
        // StringWriter.
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            print();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void ServerPrintsTheModelClassOfATable()
    {
        string code = Printed(() => new Database(server.ConnectionString).createCsharpModellClass("Orders"));

        Assert.Contains("public class Orders {", code);
        Assert.Contains("public int Id { get; set; }", code);
        Assert.Contains("public DateTime? Shipped { get; set; }", code);
        // The space in [Customer Name] becomes an underscore in the property name.
        Assert.Contains("public string Customer_Name { get; set; }", code);
        Assert.Contains("public double Weight { get; set; }", code);
        Assert.Contains("public float? Ratio { get; set; }", code);
        Assert.Contains("public byte[] Version { get; set; }", code);
        Assert.Contains("public string Code { get; set; }", code);
    }

    [Fact]
    public void ServerPrintsTheModelClassWithPrivateFields()
    {
        string code = Printed(() => new Database(server.ConnectionString).createCsharpModellClass("Orders", true));

        Assert.Contains("public Orders() {}", code);
        // With private fields, nullable columns such as Shipped and Ratio get types without ?, and
        // field names are m_ plus the camel-cased column name with the space removed.
        Assert.Contains("private DateTime  m_shipped;", code);
        Assert.Contains("private string  m_customerName;", code);
        Assert.Contains("private double  m_weight;", code);
        Assert.Contains("public float Ratio { get { return m_ratio;} set {m_ratio = value;} }", code);
        Assert.Contains("private byte[]  m_version;", code);
        Assert.Contains("public string Code { get { return m_code;} set {m_code = value;} }", code);
        Assert.Contains("public string Customer_Name { get { return m_customerName;} set {m_customerName = value;} }", code);
    }

    [Fact]
    public void ClassCreatorWritesCSharpAndVisualBasicFromTheQuerysColumns()
    {
        var creator = new ClassCreator(server.ConnectionString);
        DataTable schema = null;

        // schema starts as null and comes back filled by reference with one row per selected
        // column, here two.
        string csharp = creator.generateCSharpClass("select Id, Shipped from Orders", "Order", ref schema);
        Assert.Equal(2, schema.Rows.Count);
        Assert.Contains("public class Order", csharp);
        Assert.Contains("public Int32 Id { get; set; }", csharp);
        Assert.Contains("public DateTime? Shipped { get; set; }", csharp);

        string visualBasic = creator.generateVBClass("select Id, Shipped from Orders", "Order", ref schema);
        Assert.Contains("Public Class Order", visualBasic);
        Assert.Contains("Public Property Shipped As DateTime?", visualBasic);
        Assert.Contains("End Class", visualBasic);
    }
}
