/*
 * Unit tests for static helpers on Utils and string and sequence extensions, each run in a fresh
 * work folder whose paths are set in Settings.Current. They cover attaching log files to a
 * ReportAnalysis and finding them again by type, XML parsing, line counting, file hashing, the
 * system-table cache, file-name cleaning, menu argument parsing, DistinctBy and
 * ProbeScriptAttribute version matching.
 */
using System;
using System.IO;
using System.Linq;
using Brironix.ERPAnalyser.Schema;
using Xunit;

namespace Brironix.ERPAnalyser.Core.Tests
{
    public class UtilsTests : WorkFolderTest
    {
        [Fact]
        public void AddLogFilesToAnalysisAttachesEveryLogFileWhereFindAllInstancesOfFindsThem()
        {
            var analysis = new ReportAnalysis();
            File.WriteAllText(Path.Combine(Settings.Current.BackupLogDirectory, "a.log"), "first");
            File.WriteAllText(Path.Combine(Settings.Current.BackupLogDirectory, "b.log"), "second");

            Utils.AddLogFilesToAnalysis(analysis);

            var found = Utils.FindAllInstancesOf<FileAsset>(analysis);
            // FindAllInstancesOf is expected to find the FileAsset objects wherever the analysis
            // holds them, and the results are sorted because their order is not fixed.
            Assert.Equal(new[] { "a.log:first", "b.log:second" }, found.Select(file => $"{file.Name}:{file.Contents}").OrderBy(text => text));

            // Pointing at a folder that does not exist must neither throw nor change the analysis,
            // so the count stays at the two from the first call.
            Settings.Current.BackupLogDirectory = Path.Combine(WorkFolder, "missing");
            Utils.AddLogFilesToAnalysis(analysis);
            Assert.Equal(2, analysis.Other.LogFiles.Count);
        }

        [Fact]
        public void ParseXmlReadsTheFileOrGivesTheDefault()
        {
            var fileName = Path.Combine(WorkFolder, "part.xml");
            File.WriteAllText(fileName, "<Part><PartNum>A-100</PartNum><Qty>5</Qty></Part>");

            Assert.Equal(5, Utils.ParseXml<Part>(fileName).Qty);
            // A missing file gives null, the default for this reference type, rather than an
            // exception.
            Assert.Null(Utils.ParseXml<Part>(Path.Combine(WorkFolder, "missing.xml")));
        }

        [Fact]
        public void CountLinesCountsEveryKindOfLineEnd()
        {
            // "\r\n" counts as one line end and a lone "\n" or "\r" as one each, so a, b, c, d
            // gives 4, and null gives 0.
            Assert.Equal(4, "a\r\nb\nc\rd".CountLines());
            Assert.Equal(0, ((string)null).CountLines());
        }

        [Fact]
        public void ComputeHashGivesTheFilesSha1()
        {
            var fileName = Path.Combine(WorkFolder, "abc.txt");
            File.WriteAllText(fileName, "abc");

            // The expected value is written as 20 dash-separated hex byte pairs, the size of a
            // SHA-1 digest.
            Assert.Equal("A9-99-3E-36-47-06-81-6A-BA-3E-25-71-78-50-C2-6C-9C-D0-D8-9D", Utils.ComputeHash(fileName));
        }

        [Fact]
        public void GetSystemTablesReadsTheCacheFileOfTheScriptsFolder()
        {
            // Before the cache file exists, reading it fails with FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => Utils.GetSystemTables());

            // The trailing empty element leaves a final line break, which must not show up as an
            // empty table name.
            WriteScript("SystemTables.txt", string.Join(Environment.NewLine, "_File", "_Field", ""));
            Assert.Equal(new[] { "_File", "_Field" }, Utils.GetSystemTables());
        }

        [Fact]
        public void MakeValidFileNameDropsInvalidCharacters()
        {
            // The slash and the NUL character are dropped, not replaced.
            Assert.Equal("report.txt", Utils.MakeValidFileName("re/port\0.txt"));
        }

        [Fact]
        public void GetMenuArgumentValueReadsQuotedAndPlainValues()
        {
            const string arguments = "-p menu.p -pf \"C:\\ERP 905\\client.pf\" -ininame client.ini";

            Assert.Equal("menu.p", Utils.GetMenuArgumentValue(arguments, "p"));
            Assert.Equal("C:\\ERP 905\\client.pf", Utils.GetMenuArgumentValue(arguments, "pf"));
            // A quoted value loses its quotes but keeps its inner spaces, and a switch that is not
            // there gives an empty string rather than null.
            Assert.Equal(string.Empty, Utils.GetMenuArgumentValue(arguments, "db"));
        }

        [Fact]
        public void DistinctByKeepsTheFirstItemOfEachKey()
        {
            // "avocado" has the same key 'a' as "apple" and is dropped, because the first item of
            // each key is kept.
            Assert.Equal(new[] { "apple", "banana" }, new[] { "apple", "avocado", "banana" }.DistinctBy(text => text[0]));
        }

        [Fact]
        public void SupportsVersionMatchesTheUnanchoredRegex()
        {
            // With no VersionRegex every version matches, and the pattern is not anchored, so
            // 10\.1 matches inside 10.1.400.
            Assert.True(new ProbeScriptAttribute("Parts").SupportsVersion("9.05"));
            Assert.True(new ProbeScriptAttribute("Parts") { VersionRegex = @"10\.1" }.SupportsVersion("10.1.400"));
            Assert.False(new ProbeScriptAttribute("Parts") { VersionRegex = @"10\.1" }.SupportsVersion("10.2.100"));
        }
    }
}
