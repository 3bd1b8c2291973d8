/*
 * Checks that Program.GetDt("server") gives a first saved server at localhost with non-empty
 * Alias, Id and Pwd.
 */
using Xunit;

namespace MyGenarator.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void GetDtReadsTheSavedServers()
        {
            var dt = Program.GetDt("server");
            Assert.Equal("localhost", dt.Rows[0]["Address"]);
            foreach (var column in new[] { "Alias", "Id", "Pwd" })
            {
                Assert.False(string.IsNullOrEmpty(dt.Rows[0][column].ToString()));
            }
        }
    }
}
