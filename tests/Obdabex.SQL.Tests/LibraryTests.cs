/*
 * Tests Ag_DBFunction and Ag_DataTable with xUnit against the SqlServer class, which runs every
 * statement on SQLite, so the SQL in these tests is SQLite's. All tests share one server and one
 * temporary database file. For that reason each test passes its own table name, T1 to T8, to Make,
 * which creates and fills that table and returns the connection closed. Rows turns a whole table
 * into one string, so a test can compare the full content after a save.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Obdabex.DB.Common;
using Xunit;

public class LibraryTests
{
    /// <summary>
    /// Port 0 lets the system choose a free port, and Start returns the port it actually bound.
    /// Being a static field, the server and its file are set up once for the whole class.
    /// </summary>
    static readonly string ConnectionString="Data Source=127.0.0.1," + SqlServer.Start(0, Path.GetTempFileName()) + ";User ID=sa;Password=sa";

    static SqlConnection Make(string table)
    {
        SqlConnection sc=new SqlConnection(ConnectionString);
        sc.Open();
        // Row 1's name has spaces around it and row 2's name is NULL; the trimming and
        // empty-result checks below rely on both.
        new SqlCommand("CREATE TABLE " + table + " (id INTEGER PRIMARY KEY, name TEXT, price REAL);"
            + "INSERT INTO " + table + " VALUES (1, ' one ', 1.5), (2, NULL, 2.5)", sc).ExecuteNonQuery();
        sc.Close();
        return sc;
    }

    static string Rows(SqlConnection sc, string table)
    {
        // Each row becomes id, then name or - for NULL, then price, joined by commas. For Make's
        // rows this gives "1 one 1.5,2-2.5".
        return Ag_DBFunction.Get_FirstFldFromDB(sc, "select group_concat(id||ifnull(name,'-')||price) from " + table, true);
    }

    [Fact]
    public void FirstValueIsTrimmedTextOrEmpty()
    {
        SqlConnection sc=Make("T1");
        Assert.Equal("one", Ag_DBFunction.Get_FirstFldFromDB(sc, "select name from T1", true));
        Assert.Equal("2.5", Ag_DBFunction.Get_FirstFldFromDB(sc, "select price from T1 where id=@id", true, new[] { "@id" }, new[] { "2" }));
        Assert.Equal("", Ag_DBFunction.Get_FirstFldFromDB(sc, "select name from T1 where id=2", true));
        // No row matches, because the stored name is ' one ' with spaces, so an empty result also
        // gives an empty string.
        Assert.Equal("", Ag_DBFunction.Get_FirstFldFromDB(sc, "select name from T1 where name=@n", true, new[] { "@n" }, new[] { "one" }));
    }

    [Fact]
    public void HasRows()
    {
        SqlConnection sc=Make("T2");
        Assert.True(Ag_DBFunction.IfHaveDataInDb(sc, "select * from T2", true));
        Assert.False(Ag_DBFunction.IfHaveDataInDb(sc, "select * from T2 where id>2", true));
        Assert.True(Ag_DBFunction.IfHaveDataInDb(sc, "select * from T2 where name like @n", true, new[] { "@n" }, new[] { "%one%" }));
        Assert.False(Ag_DBFunction.IfHaveDataInDb(sc, "select * from T2 where name=@n", true, new[] { "@n" }, new[] { "one" }));
    }

    [Fact]
    public void IfCloseClosesAlsoOnErrors()
    {
        SqlConnection sc=Make("T3");
        Ag_DBFunction.Get_FirstFldFromDB(sc, "select id from T3", false);
        Ag_DataTable.Get(sc, "T3", false);
        Assert.Equal(ConnectionState.Open, sc.State);
        // With true, the connection is closed even when the statement fails.
        Assert.Contains("nothing", Assert.Throws<SqlException>(() => Ag_DBFunction.Get_FirstFldFromDB(sc, "select nothing from T3", true)).Message);
        Assert.Equal(ConnectionState.Closed, sc.State);
        sc.Open();
        Assert.Throws<SqlException>(() => Ag_DBFunction.IfHaveDataInDb(sc, "select * from Missing", true));
        Assert.Equal(ConnectionState.Closed, sc.State);
    }

    [Fact]
    public void GetLoadsANewTable()
    {
        SqlConnection sc=Make("T4");
        DataTable table=Ag_DataTable.Get(sc, "T4");
        Assert.Equal(2, table.Rows.Count);
        // price is a REAL column, so the value arrives as the double 1.5.
        Assert.Equal(1.5, table.Rows[0]["price"]);
        table=Ag_DataTable.Get(sc, "select name from T4 where id=2", "named");
        Assert.Equal("named", table.TableName);
        Assert.Equal(DBNull.Value, table.Rows[0]["name"]);
    }

    [Fact]
    public void FillsTheCallersSetAndTable()
    {
        SqlConnection sc=Make("T5");
        DataSet dataSet=new DataSet();
        Ag_DataTable.Fill(sc, dataSet, "select * from T5");
        Ag_DataTable.Fill(sc, dataSet, "second", "select id from T5 where id=2");
        // The first Fill, given no table name, gives a table named Table.
        Assert.Equal(2, dataSet.Tables["Table"].Rows.Count);
        // Integer columns come back as Int64 from this server, hence 2L.
        Assert.Equal(2L, dataSet.Tables["second"].Rows[0]["id"]);
        DataTable table=new DataTable("T5");
        Ag_DataTable.Fill(sc, table);
        Ag_DataTable.Fill(sc, table, "select 3 as id");
        // The first Fill brings T5's two rows and the second appends one, giving 3.
        Assert.Equal(3, table.Rows.Count);
    }

    [Fact]
    public void SavesEditsBack()
    {
        SqlConnection sc=Make("T6");
        AgTable table=new Ag_DataTable().Fill(sc, "T6");
        table.Rows[0]["name"]="first";
        table.Rows[1].Delete();
        table.Rows.Add(3, "third", 3.5);
        Assert.True(table.Ag_DataTable.Save());
        // The edit, the delete and the insert all reached the database: row 2 is gone, row 1 is
        // renamed and row 3 is added.
        Assert.Equal("1first1.5,3third3.5", Rows(sc, "T6"));
        table=new Ag_DataTable().Fill(sc, "select * from T6 where id=3", "T6");
        table.Rows[0]["name"]=DBNull.Value;
        Assert.True(table.Ag_DataTable.Save(true));
        Assert.Equal("1first1.5,3-3.5", Rows(sc, "T6"));
    }

    [Fact]
    public void SavesInTheCallersTransaction()
    {
        SqlConnection sc=Make("T7");
        sc.Open();
        SqlTransaction tran=sc.BeginTransaction();
        Ag_DataTable filler=new Ag_DataTable();
        AgTable table=filler.Fill(sc, "select * from T7", "T7", tran);
        table.Rows[0].Delete();
        Assert.True(filler.Save(tran));
        Assert.Equal(ConnectionState.Open, sc.State);
        // The rollback undoes the delete of row 1 in the database.
        tran.Rollback();
        tran=sc.BeginTransaction();
        table.Rows.Add(3, "third", 3.5);
        Assert.True(filler.Save(true, tran));
        Assert.Equal(ConnectionState.Open, sc.State);
        tran.Commit();
        // Row 1 is still present, so the second Save did not send the rolled-back delete again.
        Assert.Equal("1 one 1.5,2-2.5,3third3.5", Rows(sc, "T7"));
    }

    [Fact]
    public void FailuresGiveTheLibrarysMessages()
    {
        SqlConnection sc=Make("T8");
        // A Save before any Fill and a Fill of a missing table each throw a plain Exception with
        // the library's own message.
        Assert.StartsWith("没有调用Fill方法获得数据表！", Assert.Throws<Exception>(() => new Ag_DataTable().Save()).Message);
        Assert.StartsWith("不能正确填充数据！", Assert.Throws<Exception>(() => new Ag_DataTable().Fill(sc, "Missing")).Message);
    }
}
