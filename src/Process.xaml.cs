/*
 * Loads the schema of the chosen database into a code-generation window and hands the chosen table
 * to the generator. When the window is built it sets the title from Program's chosen server and
 * database. It then runs three INFORMATION_SCHEMA queries through SqlUtility on Program.Connstr,
 * fills CmbTable from the first and keeps the column and key results in ColumnDt and KeyDt. The
 * build button passes CmbKind's index, the table name and both tables to BulidTable and shows the
 * returned text in TxtContent. If any query fails, its message goes to TxtNote and no tables are
 * listed.
 */
using System.Data;
using System.Windows;
using MyGenarator.cs;

namespace MyGenarator
{
    public partial class Process
    {
        #region Properties

        /// <summary>
        /// 所选数据库的基表
        /// </summary>
        private const string TableSql = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME";

        /// <summary>
        /// 所有表的列，按ORDINAL_POSITION排序
        /// </summary>
        private const string ColumnSql = "SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH FROM INFORMATION_SCHEMA.COLUMNS ORDER BY TABLE_NAME, ORDINAL_POSITION";

        /// <summary>
        /// 所有表的主键列
        /// </summary>
        private const string KeySql = "SELECT k.TABLE_NAME, k.COLUMN_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS t " +
                                      "JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k ON k.CONSTRAINT_NAME = t.CONSTRAINT_NAME AND k.TABLE_NAME = t.TABLE_NAME " +
                                      "WHERE t.CONSTRAINT_TYPE = 'PRIMARY KEY'";

        /// <summary>
        /// 所有表的列：TABLE_NAME, COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH
        /// </summary>
        public DataTable ColumnDt { get; set; }

        /// <summary>
        /// 所有表的主键列：TABLE_NAME, COLUMN_NAME
        /// </summary>
        public DataTable KeyDt { get; set; }

        #endregion

        #region Constructor

        public Process()
        {
            InitializeComponent();
            // This must come after InitializeComponent, because InitWindow writes to TxtNote and
            // CmbTable, which the XAML loading creates.
            InitWindow();
        }

        #endregion

        #region Event action

        private void BtnBulid_Click(object sender, RoutedEventArgs e)
        {
            // Calling ToString on a null selection would throw, so a missing table choice is
            // caught here and reported instead.
            if (CmbTable.SelectedItem == null)
            {
                TxtNote.Text = "请先选择一个数据表。";
                return;
            }
            // Clears an earlier prompt or load error before generating.
            TxtNote.Text = "";
            // If nothing is chosen in CmbKind, SelectedIndex is -1, and CreateBulid's default
            // branch then picks the user-defined builder.
            TxtContent.Text = BulidTable(CmbKind.SelectedIndex, CmbTable.SelectedItem.ToString(), ColumnDt, KeyDt);
        }

        #endregion

        #region Function & Sub-methods

        /// <summary>
        /// 初始化界面：标题显示选中的服务器和数据库，读取数据库的表、列和主键
        /// </summary>
        private void InitWindow()
        {
            Title = $"MyGenarator - {Program.SelectedDbServer} - {Program.SelectedDb}";
            string errMsg;
            var tableDt = SqlUtility.GetDataTableBySqlStr(Program.Connstr, TableSql, out errMsg);
            // Each query runs only if the one before left errMsg empty, so the first failure is
            // the message shown, and ColumnDt and KeyDt stay unset after it.
            if (string.IsNullOrEmpty(errMsg)) ColumnDt = SqlUtility.GetDataTableBySqlStr(Program.Connstr, ColumnSql, out errMsg);
            if (string.IsNullOrEmpty(errMsg)) KeyDt = SqlUtility.GetDataTableBySqlStr(Program.Connstr, KeySql, out errMsg);
            if (!string.IsNullOrEmpty(errMsg))
            {
                TxtNote.Text = errMsg;
                return;
            }
            // The rows come in TABLE_NAME order from TableSql and are added as objects;
            // BtnBulid_Click turns the selection back into the name with ToString.
            foreach (DataRow dr in tableDt.Rows)
            {
                CmbTable.Items.Add(dr["TABLE_NAME"]);
            }
        }

        #endregion
    }
}
