/*
 * Turns the schema rows of one table into generated code text. BulidTable narrows the shared
 * column and key tables to the chosen table and gets a builder for the kind index. It sets the
 * builder's table name and single primary key. For each column, in ordinal order, it sets
 * EntityStr to a fragment that depends on the kind and appends FormatEntityStr's result to
 * OriWholeStr. For the stored-procedure kind it also fills OriSqlWholeStr with four statements,
 * and it returns BulidContent's text.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MyGenarator.cs;

namespace MyGenarator
{
    /// <summary>
    /// Process窗口中与界面无关的部分：把一个表的列交给BulidContent.cs中的生成类
    /// </summary>
    public partial class Process
    {
        #region 生成代码

        /// <summary>
        /// 用选中的生成类型为一个表生成代码
        /// </summary>
        /// <param name="kind">CmbKind的序号：C#实体类、存储过程、DAL、BLL、后台代码、前台代码、自定义</param>
        /// <param name="tbName">表名</param>
        /// <param name="columnDt">所有表的列</param>
        /// <param name="keyDt">所有表的主键列</param>
        /// <returns>生成的代码</returns>
        public static string BulidTable(int kind, string tbName, DataTable columnDt, DataTable keyDt)
        {
            // Matching is an exact, case-sensitive string comparison, and the rows keep
            // ColumnSql's ORDINAL_POSITION order. A table with no column rows gives an empty list
            // and no fragments.
            var columns = columnDt.Rows.Cast<DataRow>().Where(dr => dr["TABLE_NAME"].ToString() == tbName).ToList();
            var keys = keyDt.Rows.Cast<DataRow>().Where(dr => dr["TABLE_NAME"].ToString() == tbName).ToList();
            var bulid = CreateBulid(kind);
            bulid.TbName = tbName;
            // Only a one-column key counts. Key rows [Id] give "Id", while [OrderId, LineNo] or no
            // rows give "", which GetSqlWholeStr treats as having no key.
            bulid.Primarykey = keys.Count == 1 ? keys[0]["COLUMN_NAME"].ToString() : "";
            foreach (var dr in columns)
            {
                // EntityStr is overwritten for each column; the running text is kept only in
                // OriWholeStr.
                bulid.EntityStr = GetEntityStr(bulid, dr);
                bulid.OriWholeStr += bulid.FormatEntityStr();
            }
            // Only the stored-procedure builder gets the statement dictionary, built from the
            // column names in ordinal order.
            if (bulid is ForSpEntity)
            {
                bulid.OriSqlWholeStr = GetSqlWholeStr(tbName, bulid.Primarykey, columns.Select(dr => dr["COLUMN_NAME"].ToString()).ToList());
            }
            return bulid.BulidContent();
        }

        /// <summary>
        /// 按CmbKind的序号创建生成类，创建时DbName取Program.SelectedDb
        /// </summary>
        private static BulidEntityContent CreateBulid(int kind)
        {
            // Index 6, -1 (no selection) and any other value not listed fall to the user-defined
            // builder.
            switch (kind)
            {
                case 0: return new ForCSharpEntity();
                case 1: return new ForSpEntity();
                case 2: return new ForDAL();
                case 3: return new ForBLL();
                case 4: return new ForWebBackEnd();
                case 5: return new ForWebFrontEnd();
                default: return new ForUserDefine();
            }
        }

        /// <summary>
        /// 一列在各生成类中的EntityStr
        /// </summary>
        private static string GetEntityStr(BulidEntityContent bulid, DataRow dr)
        {
            var name = dr["COLUMN_NAME"].ToString();
            var type = dr["DATA_TYPE"].ToString();
            if (bulid is ForCSharpEntity) return $"public {ToCSharpType(type)} {name} {{get; set;}}";
            // For example, Name with DATA_TYPE nvarchar and length "50" gives "@Name
            // nvarchar(50)".
            if (bulid is ForSpEntity) return $"@{name} {ToSqlType(type, dr["CHARACTER_MAXIMUM_LENGTH"].ToString())}";
            // 末尾的空格使FormatEntityStr得到 Key = "" , 的形式，ForWebBackEnd据此在插入代码中去掉主键
            if (bulid is ForWebBackEnd) return $"{name} = \"\" ";
            if (bulid is ForWebFrontEnd) return $"<td>{name}</td>";
            // The DAL, BLL and user-defined builders get the bare column name.
            return name;
        }

        /// <summary>
        /// SQL Server数据类型对应的C#类型
        /// </summary>
        private static string ToCSharpType(string type)
        {
            // Lowercasing makes "INT" and "int" map alike. Any type not listed, such as nvarchar
            // or xml, becomes string.
            switch (type.ToLower())
            {
                case "int": return "int";
                case "bigint": return "long";
                case "smallint": return "short";
                case "tinyint": return "byte";
                case "bit": return "bool";
                case "decimal": case "numeric": case "money": case "smallmoney": return "decimal";
                case "float": return "double";
                case "real": return "float";
                case "date": case "datetime": case "datetime2": case "smalldatetime": return "DateTime";
                case "uniqueidentifier": return "Guid";
                case "binary": case "varbinary": case "image": case "timestamp": return "byte[]";
                default: return "string";
            }
        }

        /// <summary>
        /// 存储过程参数的类型，字符和二进制类型带长度，-1为max
        /// </summary>
        private static string ToSqlType(string type, string maxLength)
        {
            switch (type.ToLower())
            {
                case "char": case "varchar": case "nchar": case "nvarchar": case "binary": case "varbinary":
                    // For example, ("varbinary", "-1") gives "varbinary(max)" and ("nvarchar",
                    // "50") gives "nvarchar(50)". The type keeps its original case. For the types
                    // not listed, the length is ignored, and int with an empty length gives "int".
                    return $"{type}({(maxLength == "-1" ? "max" : maxLength)})";
                default: return type;
            }
        }

        /// <summary>
        /// 存储过程中Insert、Delete、Update、Select四个语句；没有唯一主键时Delete和Update只有一行注释
        /// </summary>
        private static Dictionary<string, string> GetSqlWholeStr(string tbName, string primarykey, List<string> columns)
        {
            // Twelve spaces start each statement line, including the continuation lines of Insert.
            var indent = new string(' ', 12);
            // When primarykey is "", no column name matches it, so others holds every column; Log
            // gives "INSERT INTO Log (Text)".
            var others = columns.Where(c => c != primarykey).ToList();
            var noKey = $"{indent}-- 表{tbName}没有唯一主键，不生成此语句";
            // With key Id and columns Id and Name, Update becomes "UPDATE Users SET Name = @Name
            // WHERE Id = @Id", and Delete becomes "DELETE FROM Users WHERE Id = @Id".
            return new Dictionary<string, string>
            {
                // 生成的DAL把Insert的结果当作新主键返回
                ["Insert"] = $"{indent}INSERT INTO {tbName} ({string.Join(", ", others)})\r\n" +
                             $"{indent}VALUES ({string.Join(", ", others.Select(c => $"@{c}"))})\r\n" +
                             $"{indent}SELECT SCOPE_IDENTITY()",
                ["Delete"] = primarykey == "" ? noKey : $"{indent}DELETE FROM {tbName} WHERE {primarykey} = @{primarykey}",
                ["Update"] = primarykey == "" ? noKey : $"{indent}UPDATE {tbName} SET {string.Join(", ", others.Select(c => $"{c} = @{c}"))} WHERE {primarykey} = @{primarykey}",
                ["Select"] = $"{indent}SELECT * FROM {tbName}"
            };
        }

        #endregion
    }
}
