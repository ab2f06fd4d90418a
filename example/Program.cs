// Saves a row through an AgTable and reads the table back. Argument: a connection string.
using System;
using System.Data;
using System.Data.SqlClient;
using Obdabex.DB.Common;

SqlConnection sc=new SqlConnection(args.Length>0 ? args[0] : "Data Source=127.0.0.1,14330;User ID=sa;Password=sa");
try
{
    // Called only for its exception: a SqlException from this select is taken to mean Fruit does
    // not exist yet, and the catch creates it.
    Ag_DBFunction.IfHaveDataInDb(sc, "select * from Fruit", true);
}
catch (SqlException)
{
    sc.Open();
    new SqlCommand("CREATE TABLE Fruit (id INTEGER PRIMARY KEY, name NVARCHAR(50))", sc).ExecuteNonQuery();
    sc.Close();
}
AgTable table=new Ag_DataTable().Fill(sc, "Fruit");
// The new id is the loaded row count plus one, so with rows 1 to 3 present the new row gets id 4.
table.Rows.Add(table.Rows.Count + 1, "apple " + DateTime.Now.ToString("HH:mm:ss"));
table.Ag_DataTable.Save();
foreach (DataRow row in Ag_DataTable.Get(sc, "Fruit").Rows)
{
    Console.WriteLine(row["id"] + " " + row["name"]);
}
Console.WriteLine("rows: " + Ag_DBFunction.Get_FirstFldFromDB(sc, "select count(*) from Fruit", true));
