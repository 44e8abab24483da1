/*
 * Runs OpenEdge procedures through the batch client that UsePreE10 sets up, and the constructor
 * switches each test to that pre-E10 environment. WriteScript puts .p files in the scripts folder,
 * and the tests check where Utils.RunOpenEdge, RunProbeScript and ProbeLoader.RunAllProbes run
 * them and what they produce. The procedures' output files are read back from BackupDataDirectory,
 * because that is where relative OUTPUT TO names end up.
 */
using System;
using System.IO;
using System.Linq;
using Brironix.ERPAnalyser.Schema;
using Xunit;

namespace Brironix.ERPAnalyser.Core.Tests
{
    public class OpenEdgeTests : WorkFolderTest
    {
        public OpenEdgeTests()
        {
            UsePreE10();
        }

        [Fact]
        public void RunOpenEdgeRunsTheProcedureAndReturnsItsPath()
        {
            var script = WriteScript("Hello.p", "OUTPUT TO \"hello.txt\".\nPUT UNFORMATTED \"say \"\"hi.\"\"\" SKIP.\nOUTPUT CLOSE.\nQUIT.\n");

            Assert.Equal(script, Utils.RunOpenEdge("Hello"));
            // The doubled quotes inside the ABL string give the single-quoted text say "hi.",
            // followed by one line end from SKIP.
            Assert.Equal("say \"hi.\"" + Environment.NewLine, File.ReadAllText(Path.Combine(Settings.Current.BackupDataDirectory, "hello.txt")));
        }

        [Fact]
        public void RunOpenEdgeRaisesForAMissingOrRejectedProcedure()
        {
            // A procedure with no .p file fails with FileNotFoundException before anything runs.
            Assert.Throws<FileNotFoundException>(() => Utils.RunOpenEdge("Missing"));

            WriteScript("Broken.p", "MESSAGE \"starting\".\nFIND FIRST customer.\n");
            var error = Assert.Throws<Exception>(() => Utils.RunOpenEdge("Broken"));
            // The expected message is built from the script name, exit code 3 and the procedure's
            // MESSAGE output, and the failing statement's text is carried in the inner exception.
            Assert.StartsWith("Script Broken could not be executed, OpenEdge Exited with 3: starting", error.Message);
            Assert.Contains("FIND FIRST customer", error.InnerException.Message);
        }

        [Fact]
        public void RunProbeScriptParsesTheDataFileThatTheProcedureWrites()
        {
            WriteScript("Parts.p", "OUTPUT TO \"Parts.xml\".\nPUT UNFORMATTED \"<ArrayOfPart>\".\n" +
                "PUT UNFORMATTED \"<Part><PartNum>A-100</PartNum><Qty>5</Qty></Part>\" SKIP.\n" +
                "PUT UNFORMATTED \"<Part><PartNum>B-200</PartNum><Qty>7</Qty></Part>\" SKIP.\n" +
                "PUT UNFORMATTED \"</ArrayOfPart>\".\nOUTPUT CLOSE.\n");
            // RunProbeScript parses a data file named after the script, so a procedure that writes
            // none, like this one, leads to FileNotFoundException.
            WriteScript("NoData.p", "MESSAGE \"nothing to write\".\n");

            var parts = Utils.RunProbeScript<Part[]>("Parts");

            Assert.Equal(new[] { "A-100:5", "B-200:7" }, parts.Select(part => $"{part.PartNum}:{part.Qty}"));
            Assert.Throws<FileNotFoundException>(() => Utils.RunProbeScript<Part[]>("NoData"));
        }

        [Fact]
        public void RunAllProbesRunsThePreprocessorDefinitionGeneratorForPreE10()
        {
            WriteScript("PreprocessorDefinitionGenerator.p", "OUTPUT TO \"Definitions.i\".\nPUT UNFORMATTED \"&GLOBAL-DEFINE DB-LEVEL 905\" SKIP.\nOUTPUT CLOSE.\n");

            // Starting from an empty analysis, RunAllProbes is expected to run the generator, and
            // the check looks for its Definitions.i output in the data folder.
            new ProbeLoader(new TestLogger()).RunAllProbes(new ReportAnalysis());

            Assert.Equal("&GLOBAL-DEFINE DB-LEVEL 905", File.ReadAllText(Path.Combine(Settings.Current.BackupDataDirectory, "Definitions.i")).Trim());
        }
    }
}
