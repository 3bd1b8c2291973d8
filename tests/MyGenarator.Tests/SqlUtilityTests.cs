/*
 * Runs SqlUtility.GetDataTableBySqlStr over a real SqlClient connection to SqlServerStandIn,
 * logging in with the first saved server's Id and Pwd. IClassFixture shares one listener, on a
 * free port, across the class. The address uses SqlClient's "host,port" form. One test creates,
 * lists and drops a database; the other expects a null table, a message naming the login and a
 * cleared Program.Connstr after a wrong password.
 */
using System;
using System.Data;
using System.Linq;
using MyGenarator.cs;
using MyGenarator.Stubs;
using Xunit;

namespace MyGenarator.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServerStandIn) over the PostgreSQL server that
    /// stubs/postgres-up.sh starts.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        public SqlServerStandIn Server { get; } = new SqlServerStandIn(0);

        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// Queries as MainWindow.GetDbList sends them for a saved server's SQL login.
    /// </summary>
    public class SqlUtilityTests : IClassFixture<StandInFixture>
    {
        private readonly string _address;
        private readonly DataRow _server = Program.GetDt("server").Rows[0];

        public SqlUtilityTests(StandInFixture fixture) => _address = $"127.0.0.1,{fixture.Server.Port}";

        private string ConnStr(string pwd)
        {
            var connectionTemplate = "Data Source={0};Initial Catalog={1};Persist Security Info=True;User ID={2};Password={3}";
            return string.Format(connectionTemplate, _address, "Master", _server["Id"], pwd);
        }

        [Fact]
        public void DatabaseListHoldsANewDatabase()
        {
            var connStr = ConnStr(_server["Pwd"].ToString());
            // The N format gives lowercase hex, so the 20-character name, "mygen_" plus 14 hex
            // digits, matches PostgreSQL's folded name when listed.
            var name = $"mygen_{Guid.NewGuid():N}".Substring(0, 20);
            SqlUtility.GetDataTableBySqlStr(connStr, $"CREATE DATABASE {name}", out var errMsg);
            Assert.Equal("", errMsg);
            try
            {
                var dt = SqlUtility.GetDataTableBySqlStr(connStr, "Select Name From Master..sysdatabases", out errMsg);
                Assert.Equal("", errMsg);
                Assert.Contains(name, dt.Rows.Cast<DataRow>().Select(dr => dr[0].ToString()));
            }
            finally
            {
                // Dropping inside finally removes the database even when an assertion fails; the
                // drop's errMsg is checked afterwards.
                SqlUtility.GetDataTableBySqlStr(connStr, $"DROP DATABASE {name}", out errMsg);
            }
            Assert.Equal("", errMsg);
        }

        [Fact]
        public void WrongPasswordGivesNullAndClearsConnstr()
        {
            // A non-empty start value makes the final assertion show that the failed call cleared
            // Program.Connstr.
            Program.Connstr = "set";
            var dt = SqlUtility.GetDataTableBySqlStr(ConnStr("wrong"), "Select Name From Master..sysdatabases", out var errMsg);
            Assert.Null(dt);
            Assert.Contains(_server["Id"].ToString(), errMsg);
            Assert.Equal("", Program.Connstr);
        }
    }
}
