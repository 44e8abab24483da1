/*
 * Static helpers that run probe scripts and query SQL Server, plus assorted file, text and
 * reflection utilities. RunProbeScript picks a path from Settings.Current.CurrentEnvironment:
 * pre-E10 environments run an OpenEdge procedure file from BackupScriptsDirectory and deserialize
 * the XML it leaves in BackupDataDirectory, while others instantiate the one ProbeScript<T> class
 * whose attribute matches the script name and version. ExtractEmbeddedResourceFromTypeAssembly
 * copies Scripts resources into BackupScriptsDirectory, the folder the OpenEdge runner, the SQL
 * script runners and GetSystemTables read from, so those files must be there before those calls.
 * Settings.Current is the state shared throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Brironix.ERPAnalyser.Schema;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Runtime.Serialization;
using System.Management;
using System.Text.RegularExpressions;

namespace Brironix.ERPAnalyser.Core
{
    public static class Utils
    {
        /// <summary>
        /// Deserializes the whole file as T with XmlSerializer; a missing file yields default(T),
        /// which is null for reference types, rather than an exception.
        /// </summary>
        public static T ParseXml<T>(string fileName)
        {
            var result = default(T);
            if (File.Exists(fileName))
            {
                var xmlSerializer = new XmlSerializer(typeof (T));

                using (TextReader reader = new StreamReader(fileName))
                {
                    result = (T) xmlSerializer.Deserialize(reader);
                    reader.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Requires a current environment in Settings; pre-E10 environments go through OpenEdge and
        /// XML, every other environment through a C# probe class.
        /// </summary>
        public static T RunProbeScript<T>(string scriptName)
        {
            if (Settings.Current.CurrentEnvironment.IsPreE10)
                return RunOpenEdgeAndParseXml<T>(scriptName);
            return RunCSharpProbeScript<T>(scriptName);
        }

        private static T RunCSharpProbeScript<T>(string scriptName)
        {
            // Searches the assembly that declares T, not the caller's, for types carrying a
            // ProbeScriptAttribute (inherited ones included) whose Name equals scriptName
            // case-sensitively and whose version check accepts the current environment.
            var probeScripts = typeof (T)
                .Assembly
                .GetTypes()
                .SelectMany(type => type.GetCustomAttributes(typeof (ProbeScriptAttribute), true).Select(attribute => (ProbeScriptAttribute) attribute).Select(attribute => new {type, attribute}))
                .Where(data => data.attribute.Name == scriptName)
                .Where(data => data.attribute.SupportsVersion(Settings.Current.CurrentEnvironment.Version))
                .Select(data => data.type)
                .ToList();

            // Both zero and several matches are errors, so scripts sharing a name must have
            // version ranges that do not overlap.
            if (probeScripts.Count == 0)
                throw new InvalidOperationException(string.Format("Couldn't find script \"{0}\" for version {1}.", scriptName, Settings.Current.CurrentEnvironment.Version));
            if (probeScripts.Count > 1)
                throw new InvalidOperationException(string.Format("Found {0} \"{1}\" scripts for version {2}.", probeScripts.Count, scriptName, Settings.Current.CurrentEnvironment.Version));

            // The matched type needs a public parameterless constructor and must derive from
            // ProbeScript<T>, otherwise the lookup or the cast fails.
            var probeScriptInstance = (ProbeScript<T>) probeScripts.Single().GetConstructor(new Type[] {}).Invoke(new object[] {});
            return probeScriptInstance.Run();
        }

        /// <summary>
        /// Uses the backup scripts and data folders from Settings; for reference types a null
        /// result becomes an exception naming the script, so callers get a value or an exception.
        /// </summary>
        public static T RunOpenEdgeAndParseXml<T>(string scriptName)
        {
            var result = RunOpenEdgeAndParseXml<T>(scriptName, Settings.Current.BackupScriptsDirectory, Settings.Current.BackupDataDirectory);
            if (result != null)
                return result;

            throw new Exception(String.Format("{0} Probe script data could not be processed.", scriptName));
        }

        public static string RunOpenEdge(string scriptName)
        {
            string message;
            // The OpenEdge message is discarded here; only the script path comes back.
            return RunOpenEdge(scriptName, Settings.Current.BackupScriptsDirectory, out message);
        }

        /// <summary>
        /// Builds "&lt;scriptDirectory&gt;\&lt;scriptName&gt;.p", for example "C:\s" and "Users"
        /// give "C:\s\Users.p", runs it through ProgressHelper and returns that path, not the
        /// script's output.
        /// </summary>
        public static string RunOpenEdge(string scriptName, string scriptDirectory, out string message)
        {
            var scriptFile = Path.Combine(scriptDirectory, String.Format("{0}.p", scriptName));
            if (!File.Exists(scriptFile))
                throw new FileNotFoundException(String.Format("Script {0} Script File {1} not found.", scriptName, scriptFile));

            var exitCode = ProgressHelper.RunOpenEdge(scriptFile, string.Empty, out message);            
            // Only the ReturnText exit code counts as success; any other code throws, with the
            // OpenEdge message also attached as the inner exception when it is not empty.
            if (exitCode != ProgressHelper.OpenEdgeExitCode.ReturnText)
            {
                var exceptionMessage = String.Format("Script {0} could not be executed, OpenEdge Exited with {1}: {2}", scriptName, exitCode.ToString(), message);
                if (!string.IsNullOrEmpty(message))
                    throw new Exception(exceptionMessage, new Exception(message));

                throw new Exception(exceptionMessage);
            }

            return scriptFile;
        }

        public static T RunOpenEdgeAndParseXml<T>(string scriptName, string scriptDirectory, string dataDirectory)
        {
            string message;
            var scriptFile = RunOpenEdge(scriptName, scriptDirectory, out message);

            // The procedure is expected to write "<scriptName>.xml" into dataDirectory; when it is
            // absent the OpenEdge message is put in the error to help explain why.
            var resultsFile = Path.Combine(dataDirectory, String.Format("{0}.xml", scriptName));
            if (!File.Exists(resultsFile))
                throw new FileNotFoundException(string.Format("Script {0} Data File {1} not found.\r\n{2}", scriptName, resultsFile, message));
            return ParseXml<T>(resultsFile);
        }

        /// <summary>
        /// CRLF is listed first so a CRLF pair counts as one line break, not two.
        /// </summary>
        private static readonly Regex _newline_pattern = new Regex(@"\r\n|\r|\n", RegexOptions.Compiled);

        /// <summary>
        /// Normalizes every break to CRLF and splits, so the count is breaks plus one: "a\nb\r\nc"
        /// gives 3, "" gives 1, "a\n" gives 2 and null gives 0.
        /// </summary>
        public static int CountLines(this string text)
        {
            if (text == null)
                return 0;
            return (_newline_pattern.Replace(text, "\r\n")).Split(new string[] { Environment.NewLine }, StringSplitOptions.None).Length;
        }

        public static void ExtractEmbeddedResourceFromTypeAssembly(Type type)
        {
            var assembly = type.Assembly;
            // Release tokens that may appear as the folder right after Scripts in a resource name.
            var releaseData = new string[] { "_6", "_8", "_9", "_904", "_905", "_10" };

            var extractedNames = new List<string>();
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                // Strips "<namespace>." from each resource name, so every resource in the assembly
                // must be named at least that long; "Scripts._905.Foo.p" splits into Scripts,
                // _905, Foo and p.
                var parts = resourceName.Substring(type.Namespace.Length + 1).Split('.');
                if (parts.Length >= 2 && parts[0].Equals("Scripts", StringComparison.InvariantCultureIgnoreCase))
                {
                    var startPartIndex = 1;

                    // Only a second part found in the release list marks a release folder; the
                    // current environment is needed only once such a resource is met.
                    if (releaseData.Contains(parts[1]))
                    {
                        if (Settings.Current.CurrentEnvironment == null)
                            throw new Exception("Current Environment must be selected first.");

                        // Compares "_" plus the version without dots: "9.05.702" gives "_905702",
                        // which starts with "_9" and "_905" but not "_904", so both of the first
                        // two folders match.
                        if (string.Format("_{0}", Settings.Current.CurrentEnvironment.Version.Replace(".", "")).StartsWith(parts[1]))
                        {
                            startPartIndex = 2;
                        } 
                        else
                        {
                            // Resources for releases other than the current one are skipped
                            // entirely.
                            continue;
                        }  
                    }

                    // Rejoins the remaining parts with dots, so "Scripts._905.Foo.p" becomes
                    // "Foo.p" and "Scripts.Sub.Bar.sql" becomes the flat name "Sub.Bar.sql".
                    var extractedName = string.Empty;
                    for (var partIndex = startPartIndex; partIndex < parts.Length; partIndex++)
                    {
                        if (partIndex > startPartIndex)
                            extractedName += ".";
                        extractedName += parts[partIndex];
                    }

                    // Release-specific files are always written and so overwrite a same-named file
                    // written earlier; a generic file is written only if its name, compared
                    // case-insensitively, has not been seen. Which file wins therefore depends on
                    // manifest order.
                    if (startPartIndex == 2 || !extractedNames.Contains(extractedName, StringComparer.CurrentCultureIgnoreCase))
                    {
                        extractedNames.Add(extractedName);

                        ExtractResource(assembly, resourceName, Path.Combine(Settings.Current.BackupScriptsDirectory, extractedName));
                    }                    
                }
            }
        }

        private static readonly object _extractLock = new object();

        /// <summary>
        /// Reads the whole resource into memory and writes it to filePath, whose folder must
        /// already exist; FileMode.Create truncates any differing file.
        /// </summary>
        public static void ExtractResource(Assembly assembly, String resourceName, String filePath)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName)) {
                // Probes of one assembly run in parallel and each extracts the same files, so a file
                // that already holds the resource is left alone for a probe that may be reading it.
                var contents = new BinaryReader(stream).ReadBytes((int)stream.Length);
                // The lock is static, so compare-and-write is serialized across all threads of the
                // process, though not across processes.
                lock (_extractLock)
                {
                    if (File.Exists(filePath) && File.ReadAllBytes(filePath).SequenceEqual(contents))
                        return;
                    using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                    {
                        fileStream.Write(contents, 0, contents.Length);
                        fileStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Walks the object graph reachable from value and returns every instance of T it meets,
        /// each at most once.
        /// </summary>
        public static List<T> FindAllInstancesOf<T>(object value) where T : class
        {
            // The visited set uses each object's own equality, so objects that compare equal are
            // explored only once.
            var exploredObjects = new HashSet<object>();
            var result = new List<T>();
            FindAllInstancesOf(value, exploredObjects, result);
            return result;
        }

        public static void AddLogFilesToAnalysis(ReportAnalysis analysis)
        {
            // A missing log folder leaves the analysis unchanged; otherwise every top-level file,
            // not subfolders, is added, and calling twice adds the files twice.
            var logPath = new DirectoryInfo(Settings.Current.BackupLogDirectory);
            if (!logPath.Exists)
                return;

            logPath
                .GetFiles("*", SearchOption.TopDirectoryOnly).ToList()
                .ForEach(f=> analysis.Other.LogFiles.Add(FileAsset.CreateFileAsset(f.FullName)));
        }

        private static void FindAllInstancesOf<T>(object value, ISet<object> exploredObjects, ICollection<T> found) where T : class
        {
            if (value == null)
                return;

            // Skipping visited values is what stops cycles in the graph from recursing forever.
            if (exploredObjects.Contains(value))
                return;

            exploredObjects.Add(value);

            // Collections are only looked through: their items are explored, but the collection
            // itself is never matched and its properties are never read, so a string is walked
            // character by character.
            if (value is IEnumerable)
            {
                foreach (var item in (IEnumerable)value)
                {
                    FindAllInstancesOf(item, exploredObjects, found);
                }
            }
            else
            {
                // Matches the exact type T or a type whose direct base is T; a class two levels
                // below T is not collected.
                if (value.GetType() == typeof(T) || value.GetType().BaseType == typeof(T))
                {
                    found.Add((T)value);
                }

                // Reads every public and non-public instance property, so each getter runs and any
                // exception it throws propagates out of the walk.
                foreach (var prop in value.GetType().GetProperties(BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    FindAllInstancesOf(prop.GetValue(value, null), exploredObjects, found);
                }
            }
        }

        /// <summary>
        /// Creates the parent folder of a file path, with any missing ancestors: "C:\a\b\c.txt"
        /// creates "C:\a\b".
        /// </summary>
        public static void CreateDirectoryFromFileName(string fileName)
        {
            var directory = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Queries WMI Win32_Process by the process id and appends each CommandLine followed by a
        /// space, so a found line ends in a space; any failure is reported to telemetry and gives
        /// an empty string.
        /// </summary>
        public static string GetCommandLine(this System.Diagnostics.Process process)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
                {
                    foreach (ManagementBaseObject @object in searcher.Get())
                    {
                        sb.Append(@object["CommandLine"]);
                        sb.Append(" ");
                    }
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                TelemetryService.TrackHandledException(e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Finds the first "-&lt;arg&gt; " (case-sensitive, trailing space included) and returns
        /// the following value, or empty when the flag is missing.
        /// </summary>
        public static string GetMenuArgumentValue(string arguments, string arg)
        {
            arg = String.Format("-{0} ", arg);
            var iArg = arguments.IndexOf(arg);
            // The flag must be followed by at least two more characters, otherwise the result is
            // empty.
            if (iArg > -1 && iArg + arg.Length + 1 < arguments.Length)
            {
                // A quoted value runs to the next quote, so "-db \"C:\My Data\" -u x" with arg db
                // gives C:\My Data; with no closing quote the result is empty.
                if (arguments[iArg + arg.Length] == '"')
                {
                    iArg = iArg + arg.Length + 1;
                    var endQuote = arguments.IndexOf('"', iArg);
                    if (endQuote > -1)
                    {
                        return arguments.Substring(iArg, endQuote - iArg);
                    }
                }
                else
                {
                    // An unquoted value is the token after the flag up to the next space: "-u sam
                    // -x" with arg u gives sam.
                    return arguments.Substring(iArg).Split(new string[] { " " }, StringSplitOptions.None)[1];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// SHA-1 of the whole file, read into memory, formatted by BitConverter as 20 uppercase hex
        /// pairs joined by hyphens, 59 characters in all.
        /// </summary>
        public static string ComputeHash(string fileName)
        {
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                return BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(fileName)));
            }
        }

        /// <summary>
        /// Cache filled on the first successful read and never reloaded, so later edits to the file
        /// are not seen.
        /// </summary>
        static private string[] _systemTables;
        public static string[] GetSystemTables()
        {
            if (_systemTables == null)
            {
                // One table name per line; blank lines are dropped. A missing file throws and
                // leaves the cache empty, so the next call retries. The same array instance is
                // returned every time, so changing it changes the cache.
                var systemTablesPath = Path.Combine(Settings.Current.BackupScriptsDirectory, "SystemTables.txt");
                if (File.Exists(systemTablesPath))
                    _systemTables = File.ReadAllText(systemTablesPath).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                else
                    throw new FileNotFoundException(string.Format(" SystemTables cache not found at path: \"{0}\"", systemTablesPath));
            }

            return _systemTables;
        }
        
        public static DataTable ExecuteSQLScriptIntoTable(string connectionString, string scriptName)
        {
            try
            {
                // Loads "<scriptName>.sql" from the backup scripts folder; -1 leaves the command
                // timeout at the SqlCommand default.
                var scriptFile = Path.Combine(Settings.Current.BackupScriptsDirectory, scriptName + ".sql");
                if (!File.Exists(scriptFile))
                    throw new Exception(String.Format("Could not find SQL Script {0}", scriptFile));

                return Utils.ExecuteSQLQueryIntoTable(connectionString, File.ReadAllText(scriptFile), -1);

            }
            catch (Exception ex)
            {
                // Every failure, including the missing-file one, is rewrapped with the script
                // name, and the original is kept as the inner exception; timeouts are told apart
                // only by the "timeout expired" text of a SqlException.
                if (ex is SqlException && ex.Message.IndexOf("timeout expired", StringComparison.InvariantCultureIgnoreCase) > -1)
                    throw new Exception(String.Format("Executing SQL Script \"{0}\" timed out. Default time out was set to {1} seconds.", scriptName, 600), ex);
                else
                    throw new Exception(String.Format("Error executing SQL Script \"{0}\"", scriptName), ex);
            }
        }

        /// <summary>
        /// A negative commandTimeout keeps the SqlCommand default, and 0 means no limit; Fill loads
        /// only the first result set, and a query with no rows gives an empty table.
        /// </summary>
        public static DataTable ExecuteSQLQueryIntoTable(string connectionString, string queryString, int commandTimeout = -1)
        {
            var t = new DataTable();
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand(queryString, connection))
                {
                    if (commandTimeout > -1)
                        command.CommandTimeout = commandTimeout;

                    using (var da = new SqlDataAdapter(command))
                    {
                        da.Fill(t);
                    }
                }
            }
            return t;
        }

        /// <summary>
        /// Same file lookup and error wrapping as the table version, but the batch's output comes
        /// back as text via ExecuteSQLQuery.
        /// </summary>
        public static string ExecuteSQLScript(string connectionString, string scriptName)
        {
            try
            {
                var scriptFile = Path.Combine(Settings.Current.BackupScriptsDirectory, scriptName + ".sql");
                if (!File.Exists(scriptFile))
                    throw new Exception(String.Format("Could not find SQL Script {0}", scriptFile));

                return ExecuteSQLQuery(connectionString, File.ReadAllText(scriptFile));

            }
            catch(Exception ex)
            {
                if (ex is SqlException && ex.Message.IndexOf("timeout expired", StringComparison.InvariantCultureIgnoreCase) > -1)
                    throw new Exception(String.Format("Executing SQL Script \"{0}\" timed out. Default time out was set to {1} seconds.", scriptName, 600), ex);
                else
                    throw new Exception(String.Format("Error executing SQL Script \"{0}\"", scriptName), ex);
            }
        }

        public static string ExecuteSQLQuery(string connectionString, string queryString)
        {
            var resultText = string.Empty;
            using (var connection = new SqlConnection(connectionString))
            {
                var command = new SqlCommand(queryString, connection);
                // Allows up to 600 seconds per batch.
                command.CommandTimeout = 600;
                connection.Open();
                // Subscribed before the reader runs, so PRINT output and other informational
                // messages from the batch are appended to the result text with no separator
                // between them.
                connection.InfoMessage += (object obj, SqlInfoMessageEventArgs e) => { resultText += e.Message; };
                var reader = command.ExecuteReader();
                try
                {
                    // Only the first result set is read. Rows go on separate lines with
                    // tab-separated columns: rows (1,a) and (2,b) give "1\ta" then "2\tb"; DBNull
                    // becomes empty text.
                    while (reader.Read ())
                    {
                        if (!string.IsNullOrEmpty(resultText))
                            resultText += Environment.NewLine;
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            if (i > 0)
                                resultText += "\t";                            
                            resultText += reader[i];
                        }
                    }
                }
                finally
                {
                    reader.Close();
                }            
            }
            return resultText;
        }

        /// <summary>
        /// Captures the exception's serializable state with GetObjectData and writes it back into
        /// the same instance through Exception's non-public serialization constructor, using a
        /// cross-AppDomain context.
        /// </summary>
        public static void PreserveStackTrace(Exception e)
        {
            var context = new StreamingContext(StreamingContextStates.CrossAppDomain);
            var info = new SerializationInfo(typeof(Exception), new FormatterConverter());
            var constructor = typeof(Exception).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(SerializationInfo), typeof(StreamingContext) }, null);
            e.GetObjectData(info, context);
            constructor.Invoke(e, new object[] { info, context });
        }

        /// <summary>
        /// Drops rather than replaces characters invalid in file names: "a:b?.txt" becomes
        /// "ab.txt", and a name made only of such characters becomes empty.
        /// </summary>
        public static string MakeValidFileName(string fileName)
        {
            StringBuilder sb = new StringBuilder();
            
            var invalid = Path.GetInvalidFileNameChars();
            foreach (var c in fileName)
            {                
                if (!invalid.Contains(c))
                    sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends each segment to path in order via Path.Combine, where a rooted segment replaces
        /// what came before; on an exception it returns false and path keeps the segments combined
        /// so far.
        /// </summary>
        public static bool TryPathCombine(ref string path, params string[] paths)
        {
            try
            {
                foreach(string p in paths) 
                {
                    path = Path.Combine(path, p);
                }
                
                return true;
            }catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Tries the sysdatabases view first and on any exception, connection errors included,
        /// retries with sys.databases; a second failure propagates.
        /// </summary>
        public static IList<string> UserDatabasesAccessibleWith(string connectionString)
        {
            try
            {
                return UserDatabasesIn("sysdatabases", connectionString);
            }
            catch
            {
                return UserDatabasesIn("sys.databases", connectionString);
            }
        }

        /// <summary>
        /// Lists database names, minus master, tempdb, model and msdb, sorted ascending; table goes
        /// into the SQL text as is, and the two callers pass fixed names.
        /// </summary>
        private static IList<string> UserDatabasesIn(string table, string connectionString)
        {
            return
                ExecuteQuery(connectionString,
                    string.Format("SELECT name FROM {0} ", table) +
                    "WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb') ORDER BY name ASC")
                    .Tables[0].Rows.OfType<DataRow>()
                        .Select(row => (string) row["name"])
                        .ToList();
        }

        private static DataSet ExecuteQuery(string connectionString, string sqlCommand)
        {
            var dataSet = new DataSet();
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand(sqlCommand, connection))
                {
                    // A timeout of 0 lets the query run without limit; the DataSet gets one table
                    // per result set, and the caller reads the first.
                    command.CommandTimeout = 0;
                    new SqlDataAdapter(command).Fill(dataSet);
                }
                connection.Close();
            }
            return dataSet;
        }

        /// <summary>
        /// Lazily yields the first item for each key, keeping source order and dropping later items
        /// whose key equals one already seen under the key type's default equality; each
        /// enumeration starts with a fresh set, so keys a, b, a yield the first two items.
        /// </summary>
        public static IEnumerable<TValue> DistinctBy<TKey, TValue>(this IEnumerable<TValue> @this, Func<TValue, TKey> keySelector) {
            var set = new HashSet<TKey>();
            foreach (var item in @this) {
                TKey key = keySelector(item);
                if (!set.Contains(key)) {
                    yield return item;
                    set.Add(key);
                }
            }
        }
    }
}
