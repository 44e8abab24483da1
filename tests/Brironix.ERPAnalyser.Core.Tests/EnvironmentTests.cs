/*
 * Checks that BrironixEnvironment takes its values from the record it wraps, either E10Environment
 * or PreE10Environment. It also checks that reading a member that belongs only to the other kind
 * throws InvalidOperationException.
 */
using System;
using Brironix.CloudFactory.EnvironmentDetection;
using Xunit;

namespace Brironix.ERPAnalyser.Core.Tests
{
    public class EnvironmentTests
    {
        [Fact]
        public void E10ValuesComeFromTheE10Environment()
        {
            var environment = new BrironixEnvironment(new E10Environment
            {
                Name = "Live", HasUnicodeDb = true, Version = "10.2.300", SSRSUrl = "http://reports",
                ConnectionString = "Data Source=erp;Initial Catalog=ERP10;Integrated Security=true"
            });

            Assert.True(environment.IsE10);
            Assert.Equal("Live", environment.EnvironmentName);
            Assert.True(environment.IsUnicode);
            Assert.Equal("10.2.300", environment.Version);
            // The database name comes from the Initial Catalog of the connection string, ERP10
            // here, not from the data source erp.
            Assert.Equal("ERP10", environment.DatabaseName);
            Assert.Equal("http://reports", environment.SSRSBaseUrl);
            // ProPath belongs to pre-E10 environments, so reading it on an E10 one must throw.
            Assert.Throws<InvalidOperationException>(() => environment.ProPath);
        }

        [Theory]
        [InlineData(8034, "12", "8.03.412")]
        [InlineData(905, "1", "9051")]
        public void PreE10ValuesComeFromThePreE10Environment(int level, string patch, string version)
        {
            var environment = new BrironixEnvironment(new PreE10Environment
            {
                SearchName = "Legacy", DBType = AppServerDBType.Progress, DSN = "erpdb", DBLevel = level, DBPatchLevel = patch
            });

            Assert.True(environment.IsPreE10);
            Assert.Equal("Legacy", environment.EnvironmentName);
            // No Unicode setting is given in the record, and the environment is expected to report
            // false.
            Assert.False(environment.IsUnicode);
            Assert.Equal(version, environment.Version);
            Assert.Equal("erpdb", environment.DatabaseName);
            // ServerDirectory belongs to E10 environments, so reading it on a pre-E10 one must
            // throw.
            Assert.Throws<InvalidOperationException>(() => environment.ServerDirectory);
        }
    }
}
