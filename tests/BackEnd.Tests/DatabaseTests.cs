/*
 * Tests the Database query helpers against the shared SQL Server fixture, using a two-row Items
 * table whose second row has a null Quantity. xUnit builds a new test class instance for each
 * test, so the constructor drops and refills Items every time and no test depends on another's
 * data. The helpers are checked for first-row lookups, column lists as text or typed values,
 * joined text and object lists.
 */
using System;
using System.Data.SqlClient;
using TSQLmod;
using Xunit;

public class Item
{
    public int Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// The default of 7 lets the dynamic-list test see that a null Quantity column leaves the
    /// property at its default instead of setting it to null.
    /// </summary>
    public int? Quantity { get; set; } = 7;
}

public class DatabaseTests : IClassFixture<StandInServer>
{
    private const string Items = "select Id, Name, Quantity from Items order by Id";
    private readonly Database database;

    public DatabaseTests(StandInServer server)
    {
        server.Execute("DROP TABLE IF EXISTS Items");
        server.Execute("CREATE TABLE Items (Id int NOT NULL, Name nvarchar(50), Quantity int)");
        server.Execute("INSERT INTO Items (Id, Name, Quantity) VALUES (@id, @name, @quantity)", ("@id", 1), ("@name", "Apple"), ("@quantity", 3));
        // DBNull.Value makes Pear's Quantity null, which the row-list and dynamic-list tests below
        // rely on.
        server.Execute("INSERT INTO Items (Id, Name, Quantity) VALUES (@id, @name, @quantity)", ("@id", 2), ("@name", "Pear"), ("@quantity", DBNull.Value));
        database = new Database(server.ConnectionString);
    }

    [Fact]
    public void LookUpGivesTheFirstRowsValueOrEmptyText()
    {
        Assert.Equal("Apple", database.LookUP(Items, "Name"));
        Assert.Equal("Apple", database.LookUP(Items, 1));
        Assert.Equal("", database.LookUP(Items, "Nope"));
        Assert.Equal("", database.LookUP("select Name from Items where Id = 99"));
        Assert.Throws<SqlException>(() => database.LookUP("select Nope from Items"));
    }

    [Fact]
    public void GetRowListListsAColumnAsTextOrAsTLeavingOutNull()
    {
        Assert.Equal(new[] { "Apple", "Pear" }, database.getRowList(Items, "Name"));
        // Index 2 is Quantity: its null comes back as empty text here, while the generic form
        // below leaves it out, giving only 3.
        Assert.Equal(new[] { "3", "" }, database.getRowList(Items, 2));
        Assert.Equal(new[] { 3 }, database.getRowList<int>(Items, "Quantity"));
    }

    [Fact]
    public void GetRowStringBuilderJoinsWithOrWithoutLineBreaks()
    {
        Assert.Equal("Apple" + Environment.NewLine + "Pear" + Environment.NewLine, database.getRowStringBuilder(Items, "Name").ToString());
        Assert.Equal("ApplePear", database.getRowStringBuilder(Items, 1, false).ToString());
    }

    [Fact]
    public void GetDynamicListFillsNullablePropertiesAndLeavesNullAtTheDefault()
    {
        var items = database.getDynamicList(new Item(), Items);

        Assert.Equal(2, items.Count);
        Assert.Equal((1, "Apple", (int?)3), (items[0].Id, items[0].Name, items[0].Quantity));
        Assert.Equal((2, "Pear", (int?)7), (items[1].Id, items[1].Name, items[1].Quantity));
    }
}
