/*
 * Lets the user pick a SQL Server, log in, list its databases and choose one, then records that
 * choice for the rest of the program. Server aliases, addresses and stored logins come from the
 * table that Program.GetDt("server") returns and are kept in ServerDt. Picking a server fills the
 * login boxes from that table, while (local) uses the current Windows account with no password.
 * The list button validates the input, builds a connection string and fills CmbDBlist through
 * SqlUtility. Continue writes Program.Connstr, Program.SelectedDbServer and Program.SelectedDb,
 * which the generator classes read, then shows a new Process and closes this window.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MyGenarator.cs;

namespace MyGenarator
{
    public partial class MainWindow
    {
        #region Properties

        /// <summary>
        /// Rows of the server table; the code reads its Alias, Address, Id and Pwd columns. It is
        /// filled once in InitControl and searched by alias whenever a server is chosen, listed or
        /// confirmed.
        /// </summary>
        public DataTable ServerDt { get; set; } 

        #endregion

        #region Constructor

        public MainWindow()
        {
            InitializeComponent();
            InitWindow();
        }

        #endregion

        #region Event action

        private void BtnDbList_Click(object sender, RoutedEventArgs e)
        {
            // On failed validation IsValid has already written the reason to TxtNote, so the
            // handler just stops.
            if (!IsValid()) return;
            BindDb();
        }

        private void CmbDbServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A database list belongs to one server, so changing the server drops it; Continue
            // then needs a fresh list.
            CmbDBlist.Items.Clear();
            var cb = sender as ComboBox;
            SetLoginInfo(cb);
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs only when a database is picked. With no database the note asks for
            // one, and a failed validation leaves IsValid's own message.
            if (CmbDBlist.SelectedItem != null && IsValid())
            {
                DoContinue();
            }
            else if (CmbDBlist.SelectedItem == null)
            {
                TxtNote.Text = "请先选择一个数据库。";
            }
        }

        private void TxtLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("http://blog.example/archive/2010/09/02/1816412.html");
        }

        #endregion

        #region Function & Sub-methods

        private void InitWindow()
        {
            InitControl();
        }

        /// <summary>
        /// 初始化界面
        /// </summary>
        private void InitControl()
        {
            // Item 0 is always the built-in (local) entry and the aliases follow in row order, so
            // SelectedIndex 0 selects (local).
            ServerDt = Program.GetDt("server");
            CmbDbServer.Items.Add("(local)");
            foreach (DataRow dr in ServerDt.Rows)
            {
                CmbDbServer.Items.Add(dr["Alias"]);
            }
            CmbDbServer.SelectedIndex = 0;
            TxtName.Text = $"{Environment.MachineName}\\{Environment.UserName}";
            TxtPwd.Password = "";    //默认无密码
            TxtNote.Text = "";
            CmbDBlist.Items.Clear();
        }

        /// <summary>
        /// 绑定数据库列表到CmbDBlist
        /// </summary>
        private void BindDb()
        {
            // ip becomes the Data Source: the Address of the row whose Alias matches the selected
            // item, or the typed combo text when nothing is selected. It stays null when ServerDt
            // is null or no alias matches.
            string ip = null;
            if (ServerDt != null)
            {
                //combox选中了一项  数据库别名
                if (CmbDbServer.SelectedItem != null)
                {
                    foreach (DataRow dr in ServerDt.Rows)
                    {
                        if (dr["Alias"].Equals(CmbDbServer.SelectedItem.ToString()))
                        {
                            ip = dr["Address"].ToString();
                            break;
                        }
                    }
                }
                else
                {
                    ip = CmbDbServer.Text;
                }
            }
            string errMsg;
            // Master is passed as the catalog because the query reads Master..sysdatabases. errMsg
            // is checked before dt, since a failed query returns null along with the message.
            DataTable dt = GetDbList(ip, "Master", TxtName.Text, TxtPwd.Password, out errMsg);
            if (!string.IsNullOrEmpty(errMsg))
            {
                TxtNote.Text = errMsg;
                return;
            }
            if (dt != null && dt.Rows.Count > 0)
            {
                CmbDBlist.Items.Clear();
                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    // Column 0 is Name from the sysdatabases query; the first database is
                    // preselected so Continue can run at once.
                    CmbDBlist.Items.Add(dt.Rows[i][0]);
                }
                CmbDBlist.SelectedIndex = 0;
                TxtNote.Text = "";
            }
            else
            {
                TxtNote.Text = $"不存在数据库在服务器: {CmbDbServer.SelectedValue}";
            }
        }

        /// <summary>
        /// 获取服务器上的数据库列表
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="inCa"></param>
        /// <param name="uid"></param>
        /// <param name="pwd"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        private DataTable GetDbList(string dataSource, string inCa, string uid, string pwd, out string errMsg)
        {
            var sqlCon = "";
            // Authentication follows the login text, not the chosen server. The
            // MachineName\UserName form gives a trusted connection and ignores uid and pwd, while
            // any other login uses SQL authentication with inCa as the catalog.
            if (TxtName.Text.Equals($"{Environment.MachineName}\\{Environment.UserName}"))
            {
                sqlCon = $"Data Source={dataSource};Initial Catalog=Master;Trusted_Connection=SSPI";
            }
            else
            {
                var connectionTemplate = "Data Source={0};Initial Catalog={1};Persist Security Info=True";
                // The login and password go through SqlConnectionStringBuilder, so a ';' or '=' in
                // them stays part of the value.
                sqlCon = new SqlConnectionStringBuilder(string.Format(connectionTemplate, dataSource, inCa)) { UserID = uid, Password = pwd }.ConnectionString;
            }
            // Returns one Name row per database; on failure SqlUtility also clears
            // Program.Connstr.
            return SqlUtility.GetDataTableBySqlStr(sqlCon, "Select Name From Master..sysdatabases", out errMsg);
        }

        /// <summary>
        /// CmbDbServer的SelectionChanged事件 处理登录名和密码，(local)时使用当前pc的windows名称做登录名
        /// </summary>
        /// <param name="cb"></param>
        private void SetLoginInfo(ComboBox cb)
        {
            if (cb != null)
            {
                // (local) always gets the current Windows account and an empty password.
                if (cb.SelectedItem != null && cb.SelectedItem.Equals("(local)"))
                {
                    TxtName.Text = $"{Environment.MachineName}\\{Environment.UserName}";
                    TxtPwd.Password = "";
                    return;
                }
                // For an alias, the stored Id and Pwd columns fill the boxes. The loop has no
                // break, so with duplicate aliases the last matching row wins, whereas BindDb and
                // DoContinue stop at the first.
                if (cb.SelectedItem != null && ServerDt != null)
                {
                    foreach (DataRow dr in ServerDt.Rows)
                    {
                        if (dr["Alias"].Equals(cb.SelectedItem))
                        {
                            TxtName.Text = dr["Id"].ToString();
                            TxtPwd.Password = dr["Pwd"].ToString();
                        }
                    }
                }
                else if (cb.Text.Equals("(local)"))
                {
                    TxtName.Text = $"{Environment.MachineName}\\{Environment.UserName}";
                    TxtPwd.Password = "";
                }
            }
        }

        /// <summary>
        /// 操作Program中 public static string Connstr, public static string SelectedDbServer, public static string SelectedDb
        /// </summary>
        private void DoContinue()
        {
            #region 设置服务器  数据库 连接字符串三个公有静态变量
            var template = "Data Source={0};Initial Catalog={1};Persist Security Info=True";
            
            // Selecting (local) always means a trusted connection to the local default instance
            // with the chosen database, whatever the login boxes hold.
            if (CmbDbServer.SelectedItem != null && (CmbDbServer.SelectedItem.Equals("(local)") || CmbDbServer.Text.Equals("(local)")))
            {
                Program.Connstr = string.Format("Data Source={0};Initial Catalog={1};Trusted_Connection=SSPI", "(local)", CmbDBlist.SelectedItem);
                Program.SelectedDbServer = "(local)";
                Program.SelectedDb = CmbDBlist.SelectedItem.ToString();
            }
            else
            {
                //保存已被选中的 数据库服务器 数据库名
                if (CmbDbServer.SelectedItem != null)
                {
                    foreach (DataRow dr in ServerDt.Rows)
                    {
                        if (dr["Alias"].Equals(CmbDbServer.SelectedItem.ToString()))
                        {
                            Program.SelectedDbServer = dr["Address"].ToString();
                            break;
                        }
                    }
                }
                else
                {
                    Program.SelectedDbServer = CmbDbServer.Text;
                }
                Program.SelectedDb = CmbDBlist.SelectedItem.ToString();
                // As in GetDbList, the login name MachineName\UserName means Windows authentication.
                Program.Connstr = TxtName.Text.Equals($"{Environment.MachineName}\\{Environment.UserName}")
                    ? string.Format("Data Source={0};Initial Catalog={1};Trusted_Connection=SSPI", Program.SelectedDbServer, Program.SelectedDb)
                    : new SqlConnectionStringBuilder(string.Format(template, Program.SelectedDbServer, Program.SelectedDb)) { UserID = TxtName.Text, Password = TxtPwd.Password }.ConnectionString;
            } 
            #endregion
            //跳转
            var p = new Process();
            // The three Program values are set before the next screen appears; BulidEntityContent
            // copies Program.SelectedDb into DbName when each generator object is created.
            p.Show();
            Close();
        }

        /// <summary>
        /// 登录名，登录密码是否为空  数据库服务器，数据库不能为空
        /// </summary>
        /// <returns></returns>
        private bool IsValid()
        {
            // Login text and a server, either selected or typed, are required for every server.
            if ((string.IsNullOrEmpty(TxtName.Text)) || (CmbDbServer.SelectedItem == null && string.IsNullOrEmpty(CmbDbServer.Text)))
            {
                TxtNote.Text = "请输入数据库服务器和登录名";
                return false;
            }
            //不是windows验证
            if ((CmbDbServer.SelectedItem != null && (!CmbDbServer.SelectedItem.Equals("(local)")) || (!CmbDbServer.Text.Equals("(local)"))))
            {
                // Reached for any server other than (local), so SQL logins must carry a password.
                if (string.IsNullOrEmpty(TxtPwd.Password))
                {
                    TxtNote.Text = "请输入登录密码";
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
