// DALHelper's example: its argument is a SQL Server connection string, such as the stand-in's (README.md).
using System;
using System.Data;
using System.Data.SqlClient;
using DALHelper;
using DALHelper.Enums;

// args[0] must be the connection string; with no argument this line throws.
var helper = new DataHelper(args[0]);
helper.ExecSQL("DROP TABLE IF EXISTS Pets; CREATE TABLE Pets (Name NVARCHAR(50), Age INT)", null, SQLTextType.Query);
helper.ExecSQL("CREATE PROCEDURE AddPet @Name NVARCHAR(50), @Age INT AS INSERT INTO Pets VALUES (@Name, @Age)", null, SQLTextType.Query);
foreach (var (name, age) in new[] { ("Rex", 3), ("Tom", 5), ("Kit", 1) })
{
    // SqlCommand only supplies an empty SqlParameterCollection, which has no public constructor.
    var parameters = new SqlCommand().Parameters;
    parameters.AddWithValue("@Name", name);
    parameters.AddWithValue("@Age", age);
    // Only the procedure name and parameters are given, so AddPet from above runs once for each
    // pet.
    helper.ExecSQL("AddPet", parameters);
}
// Only Rex (3) and Tom (5) have Age > 1, so 2 rows change, giving Rex 4, Tom 6 and Kit 1.
Console.WriteLine("Rows changed: " + helper.GetRowsAffected("UPDATE Pets SET Age = Age + 1 WHERE Age > 1", null, SQLTextType.Query));
foreach (DataRow row in helper.GetDataTable("SELECT * FROM Pets", null, SQLTextType.Query).Rows)
{
    Console.WriteLine(row["Name"] + " is " + row["Age"]);
}
// After the update only Tom, now 6, is over 4.
var reader = helper.GetDataReader("SELECT Name FROM Pets WHERE Age > 4", null, SQLTextType.Query);
while (reader.Read())
{
    Console.WriteLine(reader.GetString(0) + " is over 4");
}
// Each statement yields its own table, so Tables[0] holds the count, 3, and Tables[1] the average.
var set = helper.GetDataSet("SELECT COUNT(*) FROM Pets; SELECT AVG(Age) FROM Pets", null, SQLTextType.Query);
Console.WriteLine(set.Tables[0].Rows[0][0] + " pets, of " + set.Tables[1].Rows[0][0] + " years on average");
helper.Dispose();
