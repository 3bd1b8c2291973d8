/*
 * Keeps the selected server, database and connection string as shared static fields, and loads
 * named tables from a Data.xml file beside the program.
 */
using System;
using System.Data;
using System.IO;

namespace MyGenarator
{
    /// <summary>
    /// 程序的公有静态变量：选中的服务器、数据库和连接字符串，以及读取程序数据文件
    /// </summary>
    public static class Program
    {
        #region Properties

        /// <summary>
        /// 连接字符串，查询出错时由SqlUtility置为""
        /// </summary>
        public static string Connstr;

        /// <summary>
        /// 选中的数据库服务器
        /// </summary>
        public static string SelectedDbServer;

        /// <summary>
        /// 选中的数据库
        /// </summary>
        public static string SelectedDb;

        #endregion

        #region 获取数据文件中的表

        /// <summary>
        /// 从程序目录下的数据文件Data.xml中读取指定名称的表
        /// </summary>
        /// <param name="tableName">表名，如 server</param>
        /// <returns></returns>
        public static DataTable GetDt(string tableName)
        {
            // A new DataSet is built on every call, so each lookup reads the file again from disk.
            var ds = new DataSet();
            // The path is based on the application's base folder, not the current working
            // directory.
            ds.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data.xml"));
            // If no table has this name, the indexer returns null instead of throwing.
            return ds.Tables[tableName];
        }

        #endregion
    }
}
