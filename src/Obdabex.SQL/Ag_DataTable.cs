/*
 * Loads query results into ADO.NET tables in two ways. The static Get and Fill helpers fill a
 * DataTable or DataSet and then close the connection. The instance Fill methods keep their
 * command, adapter, command builder and the AgTable they create in fields, so a later Save on the
 * same instance can write the table's edits back through the adapter. Fill must come before Save,
 * and each Fill replaces those fields, so Save acts only on the most recently filled table.
 * AgTable is a DataTable that points back to the instance that filled it, so code holding only the
 * table can reach Save.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Obdabex.DB.Common
{
    public class Ag_DataTable
    {
        public Ag_DataTable()
        {}

        /// <summary>
        /// The table name is concatenated into "Select * From ..." and is also used as the
        /// DataTable's name.
        /// </summary>
        public static DataTable Get(SqlConnection sc, string tableName)
        {  
            return Get(sc, "Select * From " + tableName, tableName, true);
        }

        public static DataTable Get(SqlConnection sc, string tableName, bool ifClose)
        {    
            return Get(sc, "Select * From " + tableName, tableName, ifClose);
        }

        public static DataTable Get(SqlConnection sc, string strSql, string tableName)
        {    
            return Get(sc, strSql, tableName, true);	
        }

        /// <summary>
        /// SqlDataAdapter.Fill opens a closed connection and closes it again afterwards, so the
        /// ifClose branch only has an effect when the caller passed a connection that was already
        /// open.
        /// </summary>
        public static DataTable Get(SqlConnection sc, string sql, string tableName,bool ifClose)
        {
            DataTable table=new DataTable(tableName);
            SqlCommand sqlCommand=new SqlCommand(sql,sc);
            SqlDataAdapter objDataAdapter=new SqlDataAdapter();
            objDataAdapter.SelectCommand=sqlCommand;
            objDataAdapter.Fill(table);
            if (ifClose)
                if (sqlCommand.Connection.State!=ConnectionState.Closed)
                    sqlCommand.Connection.Close();

            return table;
        }

        /// <summary>
        /// These Fill helpers close the connection unconditionally, even one the caller opened, and
        /// dispose the command and adapter. Filling a DataSet without a table name puts the rows in
        /// the adapter's default table, named "Table".
        /// </summary>
        public static void Fill(SqlConnection sc,DataSet dataSet,string sql)
        {
            SqlCommand sqlCommand=new SqlCommand(sql,sc);
            SqlDataAdapter objDataAdapter=new SqlDataAdapter();
            objDataAdapter.SelectCommand=sqlCommand;
            objDataAdapter.Fill(dataSet);

            sc.Close();
            objDataAdapter.SelectCommand.Dispose();
            objDataAdapter.Dispose();
        }

        public static void Fill(SqlConnection sc, DataTable table)
        {
            string sql="Select * From " + table.TableName;
            SqlCommand sqlCommand=new SqlCommand(sql,sc);
            SqlDataAdapter objDataAdapter=new SqlDataAdapter();
            objDataAdapter.SelectCommand=sqlCommand;
            objDataAdapter.Fill(table);

            sc.Close();
            objDataAdapter.SelectCommand.Dispose();
            objDataAdapter.Dispose();
        }

        public static void Fill(SqlConnection sc,DataTable table,string sql)
        {
            SqlCommand sqlCommand=new SqlCommand(sql,sc);
            SqlDataAdapter objDataAdapter=new SqlDataAdapter();
            objDataAdapter.SelectCommand=sqlCommand;
            objDataAdapter.Fill(table);

            sc.Close();
            objDataAdapter.SelectCommand.Dispose();
            objDataAdapter.Dispose();
        }
        /// <summary>
        /// Rows go into the DataSet table with the given name, and that table is created if it is
        /// absent.
        /// </summary>
        public static void Fill(SqlConnection sc,DataSet dataSet,string tableName,string sql)
        {
            SqlCommand sqlCommand=new SqlCommand(sql,sc);
            SqlDataAdapter objDataAdapter=new SqlDataAdapter();
            objDataAdapter.SelectCommand=sqlCommand;
            objDataAdapter.Fill(dataSet,tableName);

            sc.Close();
            objDataAdapter.SelectCommand.Dispose();
            objDataAdapter.Dispose();
        }

        /// <summary>
        /// State written by the instance Fill and read by Save; one instance tracks one table at a
        /// time.
        /// </summary>
        private SqlCommand commandP;
		private SqlDataAdapter dsCommandP;
		private SqlConnection sqlConnectionP;
		private SqlCommandBuilder sqlCommandBuilderP;
		private AgTable tableP;

		public AgTable Fill(SqlConnection sc, string tableName)
		{	
			return this.Fill(sc, "Select * From " + tableName, tableName);		
		}

		public AgTable Fill(SqlConnection sc, string strSql, string tableName)
		{	
			return this.Fill(sc,strSql,tableName,null);
		}

		/// <summary>
		/// With a transaction, the select is enlisted in it and the connection is left open so the
		/// caller can commit or roll back; without one, the connection is closed after loading.
		/// </summary>
		public AgTable Fill(SqlConnection sc, string strSql, string tableName, SqlTransaction sqlTran)
		{   
			try
			{ 
                tableP=new AgTable(tableName);
				sqlConnectionP=sc;
				commandP=new SqlCommand(strSql,sqlConnectionP);
				
				if (sqlTran!=null)
				{
					commandP.Transaction=sqlTran;
				}
				dsCommandP=new SqlDataAdapter();
				dsCommandP.SelectCommand=commandP;
				// The builder generates insert, update and delete commands from the select when
				// Save calls Update, which requires the query to return key columns from a single
				// table.
				sqlCommandBuilderP=new SqlCommandBuilder(dsCommandP);
                
                try
                {
                    if(sqlConnectionP.State != ConnectionState.Open)
				        sqlConnectionP.Open();
                    
                }
                catch(Exception eopen)
                {
                    // Open and fill failures are rethrown as new exceptions whose text is a prefix
                    // plus the original message; the original exception is not attached as the
                    // inner exception.
                    throw new Exception("不能正确打开连接！\n" + eopen.Message);
                }
							
                try
                {
				    dsCommandP.Fill(tableP);
                }
                catch(Exception efill)
                {
                    throw new Exception("不能正确填充数据！\n" + efill.Message);
                }
				
				if(sqlTran==null)
					if (sqlConnectionP.State != ConnectionState.Closed)
						sqlConnectionP.Close();

				// The back-reference lets a holder of the returned table call Save on this
				// instance.
				tableP.Ag_DataTable=this;
				return tableP;
			}
			catch (Exception ex)
			{
				throw ex;
			}	
		}

		public bool Save()
		{
			return Save(false);
		}

		public bool Save(SqlTransaction sqlTran)
		{
			return Save(false,sqlTran);
		}
		
		public bool Save(bool ReFill)
		{
			return Save(ReFill,null);
		}
		
		/// <summary>
		/// Update writes the stored table's added, changed and deleted rows through the commands
		/// the builder generated. With ReFill, the rows are then reloaded with the same select.
		/// Without a transaction, the connection is closed at the end.
		/// </summary>
		public bool Save(bool ReFill,SqlTransaction sqlTran)
		{
			try
			{
                // Both fields stay null until Fill runs, so this is the check that Fill was
                // called.
                if(sqlConnectionP==null || sqlCommandBuilderP==null)
                {
                    throw new Exception("没有调用Fill方法获得数据表！不能使用Save功能。\nno active Connection or Command or DataAdapter,because had not used Fill method,can't use Save!");
                }

                if(sqlConnectionP.State != ConnectionState.Open)
					sqlConnectionP.Open();
				if (sqlTran!=null)
				{
					dsCommandP.SelectCommand.Transaction=sqlTran;
				}
				dsCommandP.Update(tableP);
				if (ReFill)
				{
					// A new AgTable replaces the stored one, so later Save calls write from the
					// reloaded rows.
					tableP=new AgTable(tableP.TableName);
					dsCommandP.Fill(tableP);
					tableP.Ag_DataTable=this;
				}
				if (sqlTran==null)
					if (sqlConnectionP.State != ConnectionState.Closed)
						sqlConnectionP.Close();

				return true;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
    }

    /// <summary>
    /// Makes the designer open this DataTable subclass in code view rather than a designer surface.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
	public class AgTable:DataTable
	{
		private Ag_DataTable ag_DataTableP;

		public AgTable(string tableName):base(tableName)
		{
		}

		public AgTable()
		{
		}

		/// <summary>
		/// Set by the instance Fill and again by Save after a ReFill; it stays null for tables
		/// built any other way.
		/// </summary>
		public Ag_DataTable Ag_DataTable
		{
			get
			{
				return ag_DataTableP;
			}
			set
			{
				ag_DataTableP=value;
			}
		}
	}
}
