/*
 * Tests the SQL Server side against a TDS server that SqlServerFixture starts on a free port and
 * seeds with two databases from .sql files. xUnit shares one fixture across all SqlTests through
 * IClassFixture, and each test builds its connection strings from it. The Parts probe-script
 * classes declare version patterns, and RunProbeScript uses them to pick the one E10 script that
 * matches the environment's version.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Stubs.SqlServer;
using Xunit;

namespace Brironix.ERPAnalyser.Core.Tests
{
    public class Part
    {
        public string PartNum { get; set; }
        public int Qty { get; set; }
    }

    /// <summary>
    /// This pattern matches any version that starts with 10.1, such as 10.1.400 but not 10.2.100.
    /// </summary>
    [ProbeScript("Parts", VersionRegex = @"^10\.1")]
    public class PartsScript : ProbeScript<Part[]>
    {
        public override Part[] Run()
        {
            return Db.ExecuteQuery<Part>("SELECT PartNum, Qty FROM Part ORDER BY PartNum").ToArray();
        }
    }

    /// <summary>
    /// Version 10.2.100 matches both ^10\.2 and ^10\.2\.1, and the theory below expects this to be
    /// reported as two scripts.
    /// </summary>
    [ProbeScript("Parts", VersionRegex = @"^10\.2")]
    public class PartsScriptFor102 : PartsScript
    {
    }

    [ProbeScript("Parts", VersionRegex = @"^10\.2\.1")]
    public class PartsScriptFor1021 : PartsScript
    {
    }

    /// <summary>
    /// The SQL Server stand-in on a free port, serving the databases Inventory and Sales.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own GUID-named folder, created during field initialisation so it
        /// already exists when the constructor writes into it.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "erpanalyser-tests", Guid.NewGuid().ToString("N"))).FullName;
        private readonly TdsServer _server;

        public SqlServerFixture()
        {
            // The Part rows go in out of order, so the tests can check ORDER BY. One OnHand value
            // (10000000000) is beyond int range, which lets the tests check for long, and the
            // other row's OnHand is NULL.
            File.WriteAllText(Path.Combine(_folder, "Inventory.sql"),
                "CREATE TABLE Part (PartNum nvarchar(50), Qty int, Price float, OnHand bigint);\n" +
                "INSERT INTO Part VALUES ('B-200', 7, 2.25, NULL);\nINSERT INTO Part VALUES ('A-100', 5, 1.5, 10000000000);\n");
            File.WriteAllText(Path.Combine(_folder, "Sales.sql"), "CREATE TABLE Orders (OrderNum int);\n");
            // Port 0 lets the server pick a free port, which ConnectionString reads back through
            // Port.
            _server = new TdsServer(_folder, 0);
            _server.Start();
        }

        public string ConnectionString(string database)
        {
            // Encrypt=false keeps the client from requiring an encrypted connection to this
            // server.
            return $"Data Source=127.0.0.1,{_server.Port};Initial Catalog={database};User ID=sa;Password=any;Encrypt=false";
        }

        public void Dispose()
        {
            // The server is stopped before the folder holding its database files is deleted.
            _server.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    public class SqlTests : WorkFolderTest, IClassFixture<SqlServerFixture>
    {
        private readonly string _inventory;
        private readonly SqlServerFixture _server;

        public SqlTests(SqlServerFixture server)
        {
            _server = server;
            _inventory = server.ConnectionString("Inventory");
        }

        [Fact]
        public void ExecuteSQLScriptReturnsTheRowsTabSeparated()
        {
            WriteScript("Parts.sql", "SELECT PartNum, Qty FROM Part ORDER BY PartNum;");

            // Columns are expected to be joined by tabs and rows by Environment.NewLine, with no
            // line end after the last row.
            Assert.Equal("A-100\t5" + Environment.NewLine + "B-200\t7", Utils.ExecuteSQLScript(_inventory, "Parts"));
        }

        [Fact]
        public void IntoTableJobsReturnTypedColumns()
        {
            WriteScript("Parts.sql", "SELECT PartNum, Qty, Price, OnHand FROM Part ORDER BY PartNum;");

            var table = Utils.ExecuteSQLScriptIntoTable(_inventory, "Parts");
            var counted = Utils.ExecuteSQLQueryIntoTable(_inventory, "SELECT COUNT(*) AS Parts, SUM(Price) AS Total FROM Part");

            // Column types follow the SQL types: nvarchar gives string, int gives int, float gives
            // double and bigint gives long.
            Assert.Equal(new[] { typeof(string), typeof(int), typeof(double), typeof(long) }, table.Columns.Cast<DataColumn>().Select(column => column.DataType));
            Assert.Equal(new object[] { "A-100", 5, 1.5, 10000000000L }, table.Rows[0].ItemArray);
            Assert.Equal(DBNull.Value, table.Rows[1]["OnHand"]);
            // COUNT(*) is expected as a long (2L), and SUM(Price) is 1.5 + 2.25 = 3.75.
            Assert.Equal(new object[] { 2L, 3.75 }, counted.Rows[0].ItemArray);
        }

        [Fact]
        public void SqlScriptErrorsCarryTheirCause()
        {
            WriteScript("Bad.sql", "SELECT * FROM NoSuchTable;");

            // Both failures come wrapped in a plain Exception that names the script, and they
            // differ only in the inner exception: a missing file here, a failing query below.
            var missing = Assert.Throws<Exception>(() => Utils.ExecuteSQLScript(_inventory, "Missing"));
            var bad = Assert.Throws<Exception>(() => Utils.ExecuteSQLScriptIntoTable(_inventory, "Bad"));

            Assert.Equal("Error executing SQL Script \"Missing\"", missing.Message);
            Assert.StartsWith("Could not find SQL Script", missing.InnerException.Message);
            Assert.Equal("Error executing SQL Script \"Bad\"", bad.Message);
            Assert.Contains("no such table: NoSuchTable", Assert.IsType<SqlException>(bad.InnerException).Message);
        }

        [Fact]
        public void UserDatabasesAccessibleWithListsTheUserDatabasesOnly()
        {
            // Listing through master is expected to return only the two seeded databases, leaving
            // out master itself.
            Assert.Equal(new[] { "Inventory", "Sales" }, Utils.UserDatabasesAccessibleWith(_server.ConnectionString("master")));
        }

        [Fact]
        public void RunProbeScriptRunsTheE10ScriptOfTheVersion()
        {
            // 10.1.400 matches only the ^10\.1 pattern, so PartsScript is the one run against
            // Inventory.
            UseE10("10.1.400", _inventory);

            var parts = Utils.RunProbeScript<Part[]>("Parts");

            Assert.Equal(new[] { "A-100:5", "B-200:7" }, parts.Select(part => $"{part.PartNum}:{part.Qty}"));
        }

        [Theory]
        [InlineData("9.05", "Couldn't find script \"Parts\" for version 9.05.")]
        [InlineData("10.2.100", "Found 2 \"Parts\" scripts for version 10.2.100.")]
        public void RunProbeScriptNeedsExactlyOneScriptOfTheVersion(string version, string message)
        {
            // 9.05 matches no pattern and 10.2.100 matches two, and RunProbeScript must reject
            // both with InvalidOperationException.
            UseE10(version, _inventory);

            Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => Utils.RunProbeScript<Part[]>("Parts")).Message);
        }
    }
}
