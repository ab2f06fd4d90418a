/*
 * Static helpers that run SQL text on a connection the caller supplies, opening it if it is not
 * open. They return either the first field of the first row as a trimmed string, or whether the
 * query returned any row at all. The overloads that take two arrays bind named parameters from
 * them, pairing names and values by index. The ifClose flag decides whether the connection is
 * closed afterwards, so passing false lets several calls share one open connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Obdabex.DB.Common
{
    public class Ag_DBFunction
    {
        public Ag_DBFunction()
        { }

        /// <summary>
        /// Returns an empty string when the query gives no row or the first field is DB null; a
        /// first field of " 42 " comes back as "42". Columns and rows after the first are ignored.
        /// </summary>
        public static string Get_FirstFldFromDB(SqlConnection sc, string sql,bool ifClose)
        {
            string value=string.Empty;
            SqlCommand sqlCommand=new SqlCommand(sql,sc);
            // The open happens before the try, so an open failure propagates without reaching the
            // finally that closes the connection.
            if (sc.State!=ConnectionState.Open)
                sc.Open();
            try
            {
                SqlDataReader dataReader=sqlCommand.ExecuteReader();
                if (dataReader.Read() && !dataReader.IsDBNull(0))
                {
                    value=dataReader.GetValue(0).ToString().Trim();
                }
                // Closing the reader matters when ifClose is false: a connection without multiple
                // active result sets allows only one open reader, so the next command on it would
                // fail.
                dataReader.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and on error, so with ifClose true the connection ends closed
                // even when the query throws.
                if (ifClose && sc.State!=ConnectionState.Closed)
                    sc.Close();
            }
            return value;
        }
      
        public static string Get_FirstFldFromDB(SqlConnection sc, string sql
            ,bool ifClose,string[] strParams,string[] strValues)
        {
            string value=string.Empty;
            SqlCommand sqlCommand=new SqlCommand(sql,sc);
            sqlCommand.Parameters.Clear();
            // strValues must hold at least as many entries as strParams or indexing throws; extra
            // values are ignored. Every value is bound as a string, so AddWithValue gives the
            // parameter a string type.
            for (int i=0;i<strParams.Length;i++)
            {
                sqlCommand.Parameters.AddWithValue(strParams[i],strValues[i]);
            }
            if (sc.State!=ConnectionState.Open)
                sc.Open();
            try
            {
                SqlDataReader dataReader=sqlCommand.ExecuteReader();
                if (dataReader.Read() && !dataReader.IsDBNull(0))
                {
                    value=dataReader.GetValue(0).ToString().Trim();
                }
                dataReader.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (ifClose && sc.State!=ConnectionState.Closed)
                    sc.Close();
            }
            return value;
        }

        /// <summary>
        /// True as soon as the query yields one row; the row's values, nulls included, are never
        /// read.
        /// </summary>
        public static bool IfHaveDataInDb(SqlConnection sc,string sql,bool ifClose,string[] strParams,string[] strValues)
        {
            bool value=false;
            SqlCommand sqlCommand=new SqlCommand(sql,sc);
            sqlCommand.Parameters.Clear();
            for (int i=0;i<strParams.Length;i++)
            {
                sqlCommand.Parameters.AddWithValue(strParams[i],strValues[i]);
            }
            if (sc.State!=ConnectionState.Open)
                sc.Open();
            try
            {
                SqlDataReader dataReader=sqlCommand.ExecuteReader();
                if (dataReader.Read())
                {
                    value=true;
                }
                dataReader.Close();

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (ifClose && sc.State!=ConnectionState.Closed)
                    sc.Close();
            }
            return value;
        }

        /// <summary>
        /// Same check without parameters, so any values must already be written into the SQL text.
        /// </summary>
        public static bool IfHaveDataInDb(SqlConnection sc,string sql,bool ifClose)
        {
            bool value=false;
            SqlCommand sqlCommand=new SqlCommand(sql,sc);
            if (sc.State!=ConnectionState.Open)
                sc.Open();
            try
            {
                SqlDataReader dataReader=sqlCommand.ExecuteReader();
                if (dataReader.Read())
                {
                    value=true;
                }
                dataReader.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (ifClose && sc.State!=ConnectionState.Closed)
                    sc.Close();
            }
            return value;
        }  
    }
}
