/*
 * Turns per-table text into generated source: a C# model class, a stored procedure, DAL and BLL
 * classes, sample calling code, an HTML table and a free-form pass-through. Each subclass of
 * BulidEntityContent implements two steps. FormatEntityStr lays out the single piece held in
 * EntityStr, and BulidContent wraps the fields TbName, DbName, OriWholeStr and, for the procedure,
 * OriSqlWholeStr in a fixed frame. The generated pieces refer to each other by name: Model{TbName}
 * with an Action property, procedure Table{TbName} switching on @Action, Dal{TbName} calling that
 * procedure, and Bll{TbName} calling the DAL. Output uses \r\n line breaks and space indentation.
 */
using System.Collections.Generic;

namespace MyGenarator.cs
{
    /// <summary>
    /// 所有生成代码的类都需要继承这个抽象类
    /// </summary>
    public abstract class BulidEntityContent
    {
        /// <summary>
        /// These fields are inputs set by the caller before BulidContent runs. None is checked, so
        /// a null TbName or OriWholeStr just prints as empty text in the output.
        /// </summary>
        public string TbName;           //表名
        public string OriWholeStr;      //原论
        /// <summary>
        /// Read only by ForSpEntity, which looks up the keys Insert, Delete, Update and Select; a
        /// missing key throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string,string> OriSqlWholeStr; //生成的Sql完整语句
        public string EntityStr;        //要生成的Model对象
        /// <summary>
        /// Copied from Program.SelectedDb when the object is constructed, so the main window must
        /// set it first; later changes to Program.SelectedDb do not reach an existing object.
        /// </summary>
        public string DbName = Program.SelectedDb;  //数据库名
        /// <summary>
        /// Used only by ForWebBackEnd; null or empty means the table has no key, and the
        /// key-specific lines are left out.
        /// </summary>
        public string Primarykey;      //数据库表的主键，只有一个主键

        //生成代码的基类
        public abstract string BulidContent();

        //生成Model对象属性部分的代码
        public abstract string FormatEntityStr();
    }
    
    /// <summary>
    /// 生成C#实体类
    /// </summary>
    public class ForCSharpEntity : BulidEntityContent
    {
        /// <summary>
        /// Emits namespace {DbName}.Model with class Model{TbName}. OriWholeStr is pasted in as the
        /// property list, and an Action string property is always added, which ForDAL's generated
        /// switch and ForWebBackEnd's snippets use. Example: DbName Shop and TbName User give
        /// Shop.Model.ModelUser.
        /// </summary>
        public override string BulidContent()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("using System;\r\n");
            sb.Append("\r\n");
            sb.Append($"namespace {DbName}.Model\r\n");
            sb.Append("{ \r\n");
            sb.Append(' ', 4);
            sb.Append($"public class Model{TbName} \r\n");
            sb.Append(' ', 4);
            sb.Append("{ \r\n");
            sb.Append($"{OriWholeStr}\r\n");
            sb.Append(' ', 8);
            sb.Append("public string Action {get; set;}\r\n");
            sb.Append(' ', 4);
            sb.Append("}\r\n");
            sb.Append("} \r\n");
            return sb.ToString();
        }

        public override string FormatEntityStr()
        {
            // Only the property type DateTime becomes nullable; "DateTime?", a longer type name and
            // a property name that holds "DateTime" stay as they are.
            EntityStr = EntityStr.Replace("public DateTime ", "public DateTime? ");
            // The Replace above rewrites EntityStr itself, so the field keeps the nullable form
            // after the call. A second call changes nothing more, because "public DateTime? " no
            // longer holds "public DateTime ". Example: "public DateTime Created {get; set;}"
            // becomes "public DateTime? Created {get; set;}", indented by 8 spaces.
            var sb = new System.Text.StringBuilder();
            sb.Append(' ', 8);
            sb.Append($"{EntityStr}\r\n");
            return sb.ToString();
        }
    }

    /// <summary>
    /// 生成存储过程
    /// </summary>
    public class ForSpEntity : BulidEntityContent
    {
        public override string BulidContent()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"USE {DbName}\r\n");
            sb.Append("GO\r\n");
            sb.Append("SET ANSI_NULLS ON\r\n");
            sb.Append("GO\r\n");
            sb.Append("SET QUOTED_IDENTIFIER ON\r\n");
            sb.Append("GO\r\n");
            // Table{TbName} is the procedure name that ForDAL's generated GetCmd call passes.
            sb.Append($"CREATE PROCEDURE Table{TbName}");
            sb.Append($"\r\n{OriWholeStr}\r\n");
            sb.Append(' ', 8);
            // Being last, @Action needs no comma, while each parameter from FormatEntityStr ends
            // in ", " so that the next one can follow it.
            sb.Append("@Action varchar(100) = null \r\n");
            sb.Append("AS\r\n");
            sb.Append("BEGIN\r\n");
            sb.Append(' ', 4);
            sb.Append("SET NOCOUNT ON;\r\n");

            sb.Append(' ', 4);
            sb.Append("IF @Action='Insert'\r\n");
            sb.Append(' ', 8);
            sb.Append("BEGIN");
            sb.Append(' ', 12);
            sb.Append($"\r\n{OriSqlWholeStr["Insert"]}\r\n");
            sb.Append(' ', 8);
            sb.Append("END\r\n");

            sb.Append(' ', 4);
            sb.Append("IF @Action='Delete'\r\n");
            sb.Append(' ', 8);
            sb.Append("BEGIN");
            sb.Append(' ', 12);
            sb.Append($"\r\n{OriSqlWholeStr["Delete"]}\r\n");
            sb.Append(' ', 8);
            sb.Append("END\r\n");

            sb.Append(' ', 4);
            sb.Append("IF @Action='Update'\r\n");
            sb.Append(' ', 8);
            sb.Append("BEGIN");
            sb.Append(' ', 12);
            sb.Append($"\r\n{OriSqlWholeStr["Update"]}\r\n");
            sb.Append(' ', 8);
            sb.Append("END\r\n");

            sb.Append(' ', 4);
            sb.Append("IF @Action='Select'\r\n");
            sb.Append(' ', 8);
            sb.Append("BEGIN");
            sb.Append(' ', 12);
            sb.Append($"\r\n{OriSqlWholeStr["Select"]}\r\n");
            sb.Append(' ', 8);
            sb.Append("END\r\n");

            sb.Append(' ', 4);
            sb.Append("END\r\n");
            sb.Append("GO\r\n");
            return sb.ToString();
        }

        public override string FormatEntityStr()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(' ', 8);
            sb.Append(EntityStr);
            sb.Append(", \r\n");
            return sb.ToString();
        }
    }

    /// <summary>
    /// 生成SqlDAL类
    /// </summary>
    public class ForDAL : BulidEntityContent
    {
        /// <summary>
        /// Emits class Dal{TbName} in {DbName}.DAL, whose Do{TbName} builds a command for procedure
        /// Table{TbName} through SetSqlParameters.GetCmd and opens the connection. ConstParameter
        /// and SetSqlParameters are referenced through the {DbName}.Utility using line.
        /// </summary>
        public override string BulidContent()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("using System;\r\n");
            sb.Append("using System.Data;\r\n");
            sb.Append("using System.Data.SqlClient;\r\n");
            sb.Append($"using {DbName}.Utility;\r\n");
            sb.Append("\r\n");
            sb.Append($"namespace {DbName}.DAL\r\n");
            sb.Append("{\r\n");
            sb.Append(' ', 4);
            sb.Append($"public class Dal{TbName}\r\n");
            sb.Append(' ', 4);
            sb.Append("{\r\n");
            sb.Append(' ', 8);
            sb.Append("private readonly string _mConnectionString = ConstParameter.ConnectionString;\r\n");
            
            sb.Append(' ', 8);
            sb.Append($"public object Do{TbName}(Model.Model{TbName} obj, out string errMsg)\r\n");
            sb.Append(' ', 8);
            sb.Append("{\r\n");
            sb.Append(' ', 12);
            sb.Append("errMsg = \"\";\r\n");

            sb.Append(' ', 12);
            sb.Append("var conn = new SqlConnection(_mConnectionString);\r\n");

            sb.Append(' ', 12);
            sb.Append("SqlCommand cmd;\r\n");
            sb.Append(' ', 12);
            sb.Append($"SetSqlParameters.GetCmd(conn, out cmd, obj, \"Table{TbName}\");\r\n");
            sb.Append(' ', 12);
            sb.Append("var ds = new DataSet();\r\n");
            sb.Append(' ', 12);
            sb.Append("conn.Open();\r\n");
          
            sb.Append(' ', 12);
            sb.Append("try\r\n");
            sb.Append(' ', 12);
            sb.Append("{\r\n");
            sb.Append(' ', 16);
            // In the generated method, Insert returns the first column of the first row as an int
            // and Select returns the filled DataSet. Update, Delete, an unknown Action or an
            // exception all end at return null, the last with errMsg set.
            sb.Append("switch (obj.Action)\r\n");
            sb.Append(' ', 16);
            sb.Append("{\r\n");

            sb.Append(' ', 20);
            sb.Append("case \"Insert\":\r\n");
            sb.Append(' ', 24);
            sb.Append("return Convert.ToInt32(cmd.ExecuteScalar());\r\n"); //插入需要返回主键

            sb.Append(' ', 20);
            sb.Append("case \"Update\":\r\n");
            sb.Append(' ', 24);
            sb.Append("cmd.ExecuteNonQuery();\r\n");
            sb.Append(' ', 24);
            sb.Append("break;\r\n");
 

            sb.Append(' ', 20);
            sb.Append("case \"Delete\":\r\n");
            sb.Append(' ', 24);
            sb.Append("cmd.ExecuteNonQuery();\r\n");
            sb.Append(' ', 24);
            sb.Append("break;\r\n");

            sb.Append(' ', 20);
            sb.Append("case \"Select\":\r\n");
            sb.Append(' ', 24);
            sb.Append("var selectAll = new SqlDataAdapter(cmd);\r\n");
            sb.Append(' ', 24);
            sb.Append("selectAll.Fill(ds, \"Select\");\r\n");
            sb.Append(' ', 24);
            sb.Append("return ds;\r\n");

            sb.Append(' ', 16);
            sb.Append("}\r\n");
            sb.Append(' ', 12);
            sb.Append("}\r\n");

            sb.Append(' ', 12);
            sb.Append("catch (Exception ex)\r\n");
            sb.Append(' ', 12);
            sb.Append("{\r\n");
            sb.Append(' ', 16);
            sb.Append("errMsg = ex.Message;\r\n");
            sb.Append(' ', 12);
            sb.Append("}\r\n");

            // Insert and Select return from inside the try, so the connection is closed in finally.
            sb.Append(' ', 12);
            sb.Append("finally\r\n");
            sb.Append(' ', 12);
            sb.Append("{\r\n");
            sb.Append(' ', 16);
            sb.Append("conn.Close();\r\n");
            sb.Append(' ', 12);
            sb.Append("}\r\n");
            sb.Append(' ', 12);
            sb.Append("return null;\r\n");

            sb.Append(' ', 8);
            sb.Append("}\r\n");
            sb.Append(' ', 4);
            sb.Append("}\r\n");
            sb.Append("}\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// The DAL text does not depend on columns, so EntityStr is returned unchanged.
        /// </summary>
        public override string FormatEntityStr()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(EntityStr);
            return sb.ToString();
        }
    }

    /// <summary>
    /// 生成BLL类
    /// </summary>
    public class ForBLL : BulidEntityContent
    {
        /// <summary>
        /// Emits class Bll{TbName}, whose static Do{TbName} rejects a null model with an error
        /// message and a null result. Otherwise it passes the model to a new Dal{TbName} and
        /// returns that result and errMsg unchanged.
        /// </summary>
        public override string BulidContent()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"using {DbName}.DAL;\r\n");
            sb.Append($"using {DbName}.Model;\r\n");
            sb.Append("\r\n");
            sb.Append($"namespace {DbName}.BLL\r\n");
            sb.Append("{\r\n");
            sb.Append(' ', 4);
            sb.Append($"public class Bll{TbName}\r\n");
            sb.Append(' ', 4);
            sb.Append("{\r\n");
            sb.Append(' ', 8);
            sb.Append($"public static object Do{TbName}(Model{TbName} obj, out string errMsg)\r\n");
            sb.Append(' ', 8);
            sb.Append("{\r\n");
            sb.Append(' ', 12);
            sb.Append("if (obj == null)\r\n");
            sb.Append(' ', 12);
            sb.Append("{\r\n");
            sb.Append(' ', 16);
            sb.Append("errMsg = \"Unkonwn error\";\r\n");
            sb.Append(' ', 16);
            sb.Append("return null;\r\n");
            sb.Append(' ', 12);
            sb.Append("}\r\n");
            sb.Append(' ', 12);
            sb.Append($"Dal{TbName} dal{TbName} = new Dal{TbName}();\r\n");
            sb.Append(' ', 12);
            sb.Append($"return dal{TbName}.Do{TbName}(obj, out errMsg);\r\n");
            sb.Append(' ', 8);
            sb.Append("}\r\n");
            sb.Append(' ', 4);
            sb.Append("}\r\n");
            sb.Append("}\r\n");
            return sb.ToString();
        }

        public override string FormatEntityStr()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(EntityStr);
            return sb.ToString();
        }
    }

    /// <summary>
    /// 生成添加删除修改查询语句
    /// </summary>
    public class ForWebBackEnd : BulidEntityContent
    {
        /// <summary>
        /// Emits four calling snippets separated by header lines, one per Action value. Each builds
        /// Model{TbName}, calls Bll{TbName}.Do{TbName} and returns early when errMsg is set. Insert
        /// and Update use all of OriWholeStr; Delete and Select set only the key, with an empty
        /// placeholder, and omit it when Primarykey is empty.
        /// </summary>
        public override string BulidContent()
        {
            var sb = new System.Text.StringBuilder();

            sb.Append("--------- 增加记录的代码 ---------\r\n\r\n");
            sb.Append("string errMsg;\r\n");
            sb.Append($"Model{TbName} obj = new Model{TbName}\r\n");
            sb.Append(' ', 4);
            sb.Append("{");
            //插入的时候如果有自动主键先不插入
            if (!string.IsNullOrEmpty(Primarykey))
            {
                // The key is removed only if its line appears exactly as " Key = \"\" ," with that
                // spacing, which FormatEntityStr produces; the leading space keeps a column whose
                // name ends with the key's name (ParentId for Id) in place.
                sb.Append(OriWholeStr.Replace($" {Primarykey} = \"\" ,", ""));
            }
            else
            {
                // Without a key the line break after "{" comes from here; in the key branch
                // OriWholeStr follows the brace directly.
                sb.Append("\r\n");
                sb.Append(OriWholeStr);
            }
            
            sb.Append(' ', 8);
            sb.Append("Action = \"Insert\" \r\n");
            sb.Append(' ', 4);
            sb.Append("};\r\n");
            sb.Append($"object returnObj = Bll{TbName}.Do{TbName}(obj, out errMsg);\r\n");
            sb.Append("if (!string.IsNullOrEmpty(errMsg))\r\n");
            sb.Append("{\r\n");
            sb.Append(' ', 4);
            sb.Append("//Catch Error\r\n");
            sb.Append(' ', 4);
            sb.Append("return;\r\n");
            sb.Append("}\r\n");
            // Matches ForDAL's Insert case, which returns the value of ExecuteScalar converted to
            // int.
            sb.Append("int newID = Convert.ToInt32(returnObj);\r\n");

            sb.Append("\r\n\r\n--------- 删除记录的代码 ---------\r\n\r\n");
            sb.Append("string errMsg;\r\n");
            sb.Append($"Model{TbName} obj = new Model{TbName}\r\n");
            sb.Append(' ', 4);
            sb.Append("{ \r\n");
            if (!string.IsNullOrEmpty(Primarykey))
            {
                sb.Append(' ', 8);
                sb.Append($"{Primarykey} = \"\" , \r\n");
            }
            sb.Append(' ', 8);
            sb.Append("Action = \"Delete\" \r\n");
            sb.Append(' ', 4);
            sb.Append("};\r\n");
            sb.Append($"object returnObj = Bll{TbName}.Do{TbName}(obj, out errMsg);\r\n");
            sb.Append("if (!string.IsNullOrEmpty(errMsg))\r\n");
            sb.Append("{\r\n");
            sb.Append(' ', 4);
            sb.Append("//Catch Error\r\n");
            sb.Append(' ', 4);
            sb.Append("return;\r\n");
            sb.Append("}\r\n");

            sb.Append("\r\n\r\n--------- 修改记录的代码 ---------\r\n\r\n");
            sb.Append("string errMsg;\r\n");
            sb.Append($"Model{TbName} obj = new Model{TbName}\r\n");
            sb.Append(' ', 4);
            sb.Append("{");
            sb.Append("\r\n");
            sb.Append(OriWholeStr);
            sb.Append(' ', 8);
            sb.Append("Action = \"Update\" \r\n");
            sb.Append(' ', 4);
            sb.Append("};\r\n");
            sb.Append($"object returnObj = Bll{TbName}.Do{TbName}(obj, out errMsg);\r\n");
            sb.Append("if (!string.IsNullOrEmpty(errMsg))\r\n");
            sb.Append("{\r\n");
            sb.Append(' ', 4);
            sb.Append("//Catch Error\r\n");
            sb.Append(' ', 4);
            sb.Append("return;\r\n");
            sb.Append("}\r\n");

            sb.Append("\r\n\r\n--------- 查询记录的代码 ---------\r\n\r\n");
            sb.Append("string errMsg;\r\n");
            sb.Append($"Model{TbName} obj = new Model{TbName}\r\n");
            sb.Append(' ', 4);
            sb.Append("{ \r\n");
            if (!string.IsNullOrEmpty(Primarykey))
            {
                sb.Append(' ', 8);
                sb.Append($"{Primarykey} = \"\" , \r\n");
            }
            sb.Append(' ', 8);
            sb.Append("Action = \"Select\" \r\n");
            sb.Append(' ', 4);
            sb.Append("};\r\n");

            sb.Append($"object returnObj = Bll{TbName}.Do{TbName}(obj, out errMsg);\r\n");
            sb.Append("if (!string.IsNullOrEmpty(errMsg))\r\n");
            sb.Append("{\r\n");
            sb.Append(' ', 4);
            sb.Append("//Catch Error\r\n");
            sb.Append(' ', 4);
            sb.Append("return;\r\n");
            sb.Append("}\r\n");
            // Matches ForDAL's Select case, which returns a DataSet; Update and Delete give null,
            // so their snippets do not read returnObj.
            sb.Append("DataSet ds = (DataSet)returnObj;\r\n");

            return sb.ToString();
        }

        public override string FormatEntityStr()
        {
            // Each entry ends in ", " because an Action assignment is appended after OriWholeStr
            // inside the same object initializer.
            var sb = new System.Text.StringBuilder();
            sb.Append(' ', 8);
            sb.Append($"{EntityStr}, \r\n");
            return sb.ToString();
        }
    }

    /// <summary>
    /// 为前台增加删除修改查询页生成可用模块
    /// </summary>
    public class ForWebFrontEnd : BulidEntityContent
    {
        public override string BulidContent()
        {
            // OriWholeStr is placed between the table tags as is.
            var sb = new System.Text.StringBuilder();
            sb.Append("<table  class=\"\" cellspacing=\"\" > \r\n");
            sb.Append(OriWholeStr);
            sb.Append("</table>");
            return sb.ToString();
        }

        public override string FormatEntityStr()
        {
            // Builds one row: EntityStr as the first cell and an empty td as the second, with the
            // row indented 4 spaces and the cells 8.
            var sb = new System.Text.StringBuilder();
            sb.Append(' ', 4);
            sb.Append("<tr> \r\n");
            sb.Append(' ', 8);
            // EntityStr holds the column's cell; any text that it holds ends up inside the HTML row.
            sb.Append($"{EntityStr} \r\n");
            sb.Append(' ', 8);
            sb.Append("<td></td> \r\n");
            sb.Append(' ', 4);
            sb.Append("</tr> \r\n");
            return sb.ToString();
        }
    }

    /// <summary>
    /// UserDefined
    /// </summary>
    public class ForUserDefine : BulidEntityContent
    {
        public override string BulidContent()
        {
            // Returns OriWholeStr unchanged, so the output is whatever the caller assembled.
            var sb = new System.Text.StringBuilder();
            sb.Append(OriWholeStr);
            return sb.ToString();
        }

        public override string FormatEntityStr()
        {
            // Appends a marker comment and \n (not \r\n) to the field itself, so each call adds
            // another copy to EntityStr.
            EntityStr += "  //Test \n";
            return EntityStr;
        }
    }
}
