using System;
using System.Data.SqlClient;
using DALHelper.Enums;
using Xunit;

namespace DALHelper.Tests
{
    /// <summary>A test for each DataHelper job, through the SQL Server stand-in on a free port.</summary>
    public class DataHelperTests
    {
        /// <summary>
        /// Listen(0) binds a free loopback port and returns it, and the connection string is built
        /// from that port.
        /// </summary>
        private static readonly string ConnectionString = "Data Source=127.0.0.1," + SqlServer.Listen(0) + ";User ID=sa;Password=x";
        private readonly DataHelper helper = new DataHelper(ConnectionString);

        /// <summary>
        /// SqlCommand is created only for its empty SqlParameterCollection, which has no public
        /// constructor.
        /// </summary>
        private static SqlParameterCollection Parameters(string name, object value)
        {
            var parameters = new SqlCommand().Parameters;
            parameters.AddWithValue(name, value);
            return parameters;
        }

        [Fact]
        public void ExecSQLRunsAProcedureWithParameters()
        {
            helper.ExecSQL("CREATE TABLE Pets (Name, Age, Weight, Shots)", null, SQLTextType.Query);
            helper.ExecSQL("CREATE PROC AddPet @Name NVARCHAR(9), @Age INT, @Weight FLOAT, @Shots BIT AS INSERT INTO Pets VALUES (@Name, @Age, @Weight, @Shots)", null, SQLTextType.Query);
            var parameters = Parameters("@Name", "Rex");
            parameters.AddWithValue("@Age", 3);
            parameters.AddWithValue("@Weight", 12.5);
            parameters.AddWithValue("@Shots", true);
            helper.ExecSQL("AddPet", parameters);
            Assert.Equal(new object[] { "Rex", 3L, 12.5, 1L }, helper.GetDataTable("SELECT * FROM Pets", null, SQLTextType.Query).Rows[0].ItemArray);
        }

        [Fact]
        public void GetRowsAffectedCountsTheChangedRows()
        {
            var pooled = new DataHelper(ConnectionString + ";Max Pool Size=1");
            pooled.ExecSQL("CREATE TABLE Stock (Count INT); INSERT INTO Stock VALUES (1), (2), (3)", null, SQLTextType.Query);
            Assert.Equal(2, pooled.GetRowsAffected("UPDATE Stock SET Count = 0 WHERE Count > @Min", Parameters("@Min", 1), SQLTextType.Query));
        }

        [Fact]
        public void GetDataTableReturnsTheProceduresRows()
        {
            helper.ExecSQL("CREATE TABLE Owners (Name, City); INSERT INTO Owners VALUES ('Ann', 'Oslo'), ('Bob', NULL)", null, SQLTextType.Query);
            helper.ExecSQL("CREATE PROCEDURE FindOwner @Name NVARCHAR(9) AS SELECT * FROM Owners WHERE Name = @Name", null, SQLTextType.Query);
            // Bob's City is NULL, so it comes back as DBNull.Value.
            Assert.Equal(new object[] { "Bob", DBNull.Value }, helper.GetDataTable("FindOwner", Parameters("@Name", "Bob")).Rows[0].ItemArray);
        }

        [Fact]
        public void GetDataReaderReadsForward()
        {
            // This helper points at a port with no server, and the test passes only if building it
            // does not throw.
            new DataHelper("Data Source=127.0.0.1,1");
            var reader = helper.GetDataReader("SELECT @Word || 's'", Parameters("@Word", "cat"), SQLTextType.Query);
            Assert.True(reader.Read());
            Assert.Equal("cats", reader.GetString(0));
            Assert.False(reader.Read());
        }

        [Fact]
        public void GetDataSetReturnsEveryResultSet()
        {
            var set = helper.GetDataSet("SELECT @Size; SELECT hex(zeroblob(@Size))", Parameters("@Size", 3000), SQLTextType.Query);
            Assert.Equal(3000L, set.Tables[0].Rows[0][0]);
            Assert.Equal(6000, ((string)set.Tables[1].Rows[0][0]).Length);
        }

        [Fact]
        public void DisposeClosesTheConnectionOfAnOpenReader()
        {
            var reader = helper.GetDataReader("SELECT @One", Parameters("@One", 1), SQLTextType.Query);
            helper.Dispose();
            // The reader is still open when the helper is disposed, and afterwards it must report
            // itself closed.
            Assert.True(reader.IsClosed);
        }

        [Fact]
        public void ErrorsComeBackAsSqlException()
        {
            Assert.Equal("Could not find stored procedure 'Missing'.", Assert.Throws<SqlException>(() => helper.ExecSQL("Missing")).Message);
            Assert.Contains("no such column: Nope", Assert.Throws<SqlException>(() => helper.GetDataTable("SELECT Nope", null, SQLTextType.Query)).Message);
        }
    }
}
