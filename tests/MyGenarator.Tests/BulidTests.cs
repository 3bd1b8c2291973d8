/*
 * Checks each generator kind through Process.BulidTable, using hand-built tables that have the
 * columns of the INFORMATION_SCHEMA queries. Users has four columns of mixed types and the key Id,
 * and Log has one column and no key. xUnit builds a new instance for each test, so rows a test
 * adds do not reach the other tests. The constructor sets Program.SelectedDb to "Shop", which the
 * assertions look for in namespaces and in the USE line.
 */
using System.Collections.Generic;
using System.Data;
using MyGenarator.cs;
using Xunit;

namespace MyGenarator.Tests
{
    /// <summary>
    /// Each builder fed as the Process window feeds it: Program.SelectedDb set by DoContinue,
    /// then Process.BulidTable with the rows of its INFORMATION_SCHEMA queries.
    /// </summary>
    public class BulidTests
    {
        private readonly DataTable _columnDt = new DataTable();
        private readonly DataTable _keyDt = new DataTable();

        public BulidTests()
        {
            Program.SelectedDb = "Shop";
            _columnDt.Columns.AddRange(new[]
            {
                new DataColumn("TABLE_NAME"), new DataColumn("COLUMN_NAME"),
                new DataColumn("DATA_TYPE"), new DataColumn("CHARACTER_MAXIMUM_LENGTH")
            });
            // A null length is stored as DBNull, whose ToString is "". ToSqlType ignores it for
            // int and datetime.
            _columnDt.Rows.Add("Users", "Id", "int", null);
            _columnDt.Rows.Add("Users", "Name", "nvarchar", "50");
            // "-1" exercises the max branch, giving "varbinary(max)".
            _columnDt.Rows.Add("Users", "Photo", "varbinary", "-1");
            _columnDt.Rows.Add("Users", "Created", "datetime", null);
            // A row for another table checks the TABLE_NAME filter, so "Text" must not appear in
            // the Users output.
            _columnDt.Rows.Add("Log", "Text", "nvarchar", "-1");
            _keyDt.Columns.AddRange(new[] { new DataColumn("TABLE_NAME"), new DataColumn("COLUMN_NAME") });
            // Only Users has a key row, so Log gets primarykey "".
            _keyDt.Rows.Add("Users", "Id");
        }

        private string Bulid(int kind, string tbName = "Users") => Process.BulidTable(kind, tbName, _columnDt, _keyDt);

        [Fact]
        public void CSharpEntityMapsTypesAndMakesDateTimeNullable()
        {
            // A name that merely contains DateTime must stay string; only the datetime column
            // Created is expected as DateTime?.
            _columnDt.Rows.Add("Users", "UpdateDateTime", "nvarchar", "20");
            var text = Bulid(0);
            Assert.Contains("namespace Shop.Model", text);
            Assert.Contains("public class ModelUsers", text);
            Assert.Contains("public int Id {get; set;}", text);
            Assert.Contains("public string Name {get; set;}", text);
            Assert.Contains("public byte[] Photo {get; set;}", text);
            Assert.Contains("public DateTime? Created {get; set;}", text);
            Assert.Contains("public string UpdateDateTime {get; set;}", text);
            Assert.DoesNotContain("Text", text);
        }

        [Fact]
        public void StoredProcedureHasParametersAndStatementsByKey()
        {
            var text = Bulid(1);
            Assert.Contains("USE Shop", text);
            Assert.Contains("CREATE PROCEDURE TableUsers", text);
            Assert.Contains("@Name nvarchar(50), ", text);
            Assert.Contains("@Photo varbinary(max), ", text);
            Assert.Contains("@Created datetime, ", text);
            Assert.Contains("INSERT INTO Users (Name, Photo, Created)", text);
            Assert.Contains("SELECT SCOPE_IDENTITY()", text);
            Assert.Contains("DELETE FROM Users WHERE Id = @Id", text);
            Assert.Contains("UPDATE Users SET Name = @Name, Photo = @Photo, Created = @Created WHERE Id = @Id", text);
            Assert.Contains("SELECT * FROM Users", text);
        }

        [Fact]
        public void StoredProcedureWithoutKeyInsertsAllColumnsAndSkipsDeleteAndUpdate()
        {
            var text = Bulid(1, "Log");
            Assert.Contains("INSERT INTO Log (Text)", text);
            Assert.Contains("-- 表Log没有唯一主键", text);
            Assert.DoesNotContain("DELETE", text);
            Assert.DoesNotContain("UPDATE", text);
        }

        [Fact]
        public void StoredProcedureThrowsWhenAStatementIsMissing()
        {
            // The dictionary holds only Insert, so reading any other statement's key throws
            // KeyNotFoundException.
            var sp = new ForSpEntity { TbName = "Users", OriSqlWholeStr = new Dictionary<string, string> { ["Insert"] = "" } };
            Assert.Throws<KeyNotFoundException>(() => sp.BulidContent());
        }

        [Fact]
        public void DalCallsTheProcedureOfTheTable()
        {
            var text = Bulid(2);
            Assert.Contains("namespace Shop.DAL", text);
            Assert.Contains("public object DoUsers(Model.ModelUsers obj, out string errMsg)", text);
            Assert.Contains("SetSqlParameters.GetCmd(conn, out cmd, obj, \"TableUsers\");", text);
            // Insert and Select return inside the try; the connection must still be closed.
            Assert.Matches(@"finally\s*\{\s*conn\.Close\(\);", text);
        }

        [Fact]
        public void BllHandsOnToTheDal()
        {
            var text = Bulid(3);
            Assert.Contains("namespace Shop.BLL", text);
            Assert.Contains("return dalUsers.DoUsers(obj, out errMsg);", text);
        }

        [Fact]
        public void BackEndDropsTheKeyFromInsertOnly()
        {
            // ParentId ends in "Id", and the leading space in " Id = \"\" ," below tells the key's
            // line apart from ParentId's.
            _columnDt.Rows.Add("Users", "ParentId", "int", null);
            // parts[0] is the insert section, before the delete marker; only there is the key left
            // out.
            var parts = Bulid(4).Split("--------- 删除记录的代码 ---------");
            Assert.DoesNotContain(" Id = \"\" ,", parts[0]);
            Assert.Contains("Name = \"\" ,", parts[0]);
            Assert.Contains("ParentId = \"\" ,", parts[0]);
            // Splitting at the update marker leaves the update section in [1], where the key line
            // is kept.
            Assert.Contains("Id = \"\" ,", parts[1].Split("--------- 修改记录的代码 ---------")[1]);
        }

        [Fact]
        public void BackEndWithoutKeyKeepsEveryColumnInInsert()
        {
            var insert = Bulid(4, "Log").Split("--------- 删除记录的代码 ---------")[0];
            Assert.Contains("Text = \"\" ,", insert);
        }

        [Fact]
        public void FrontEndMakesARowPerColumn()
        {
            var text = Bulid(5);
            Assert.StartsWith("<table", text);
            Assert.Contains("<td>Name</td>", text);
            // The four Users columns each give one "<tr>", and Split returns one more piece than
            // there are matches.
            Assert.Equal(4, text.Split("<tr>").Length - 1);
        }

        [Fact]
        public void UserDefinedListsTheColumns()
        {
            // Each column becomes its name, two spaces, "//Test " and a newline, in ordinal order.
            Assert.Equal("Id  //Test \nName  //Test \nPhoto  //Test \nCreated  //Test \n", Bulid(6));
        }
    }
}
