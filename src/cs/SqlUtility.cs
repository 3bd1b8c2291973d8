/*
 * Runs one SQL query against a given connection string and returns the rows, reporting failure
 * through an out message instead of an exception.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace MyGenarator.cs
{
    public class SqlUtility
    {
        #region 获取Datatable对象
        /// <summary>
        /// 根据SQl查询语句以及连接字符串获取数据库表
        /// </summary>
        /// <param name="connStr">连接字符串</param>
        /// <param name="sqlstr">Sql查询语句</param>
        /// <param name="errMsg">错误信息</param>
        /// <returns></returns>
        public static DataTable GetDataTableBySqlStr(string connStr, string sqlstr, out string errMsg)
        {
            errMsg = "";
            DataTable dt=  new DataTable();
            using (SqlConnection sqlConn = new SqlConnection(connStr))
            {
                try
                {
                    // The using block disposes the connection, and finally also closes it after
                    // the return from try, so both paths release it.
                    if (sqlConn.State == ConnectionState.Closed) sqlConn.Open();
                    SqlCommand mSqlCom= new SqlCommand(sqlstr, sqlConn);
                    SqlDataAdapter mSqlDatAdapter = new SqlDataAdapter(mSqlCom);
                    mSqlDatAdapter.Fill(dt);
                  
                    return dt;
                }
                catch (Exception e)
                {
                    //若有异常，说明查询错误，连接字符串无效连接异常，返回一个空字符串的连接字符串
                    Program.Connstr = "";
                    // Any failure, whether at open or during the query, clears Program.Connstr and
                    // returns null with the exception message; callers such as BindDb test errMsg
                    // first.
                    errMsg = e.Message;
                    return null;
                }
                finally
                {
                    if (sqlConn.State == ConnectionState.Open) sqlConn.Close();
                }
            }
        }
        #endregion
    }
}
