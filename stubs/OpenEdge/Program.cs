/*
 * Stand-in for the Progress OpenEdge batch client (bin/_progres.exe), which is not available here:
 * a plain program that runs the procedure named by -p and knows only these statements, each ended
 * by a period, with paths relative to the working directory:
 *   OUTPUT TO "<file>".   OUTPUT CLOSE.   PUT UNFORMATTED "<text>" [SKIP].   MESSAGE "<text>".   QUIT.
 * A doubled quote in a text stands for one. It exits 0 when the procedure ends; a missing procedure
 * file or an unknown statement is printed and ends it with a non-zero code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Stubs.OpenEdge
{
    public static class Program
    {
        private const string Text = "\"((?:[^\"]|\"\")*)\"";

        public static int Main(string[] args)
        {
            var procedure = args[Array.IndexOf(args, "-p") + 1];
            if (!File.Exists(procedure))
            {
                Console.WriteLine($"** Procedure file {procedure} was not found.");
                return 2;
            }

            TextWriter output = null;
            try
            {
                foreach (var statement in Statements(File.ReadAllText(procedure)))
                {
                    Match match;
                    if ((match = Parse(statement, "OUTPUT\\s+TO\\s+" + Text)).Success)
                    {
                        output?.Dispose();
                        output = new StreamWriter(Unquote(match));
                    }
                    else if (Parse(statement, "OUTPUT\\s+CLOSE").Success)
                    {
                        output?.Dispose();
                        output = null;
                    }
                    else if ((match = Parse(statement, "PUT\\s+UNFORMATTED\\s+" + Text + "(\\s+SKIP)?")).Success)
                    {
                        (output ?? Console.Out).Write(Unquote(match) + (match.Groups[2].Success ? Environment.NewLine : ""));
                    }
                    else if ((match = Parse(statement, "MESSAGE\\s+" + Text)).Success)
                    {
                        Console.WriteLine(Unquote(match));
                    }
                    else if (Parse(statement, "QUIT").Success)
                    {
                        break;
                    }
                    else
                    {
                        Console.WriteLine($"** Unknown statement in {procedure}: {statement}");
                        return 3;
                    }
                }
                return 0;
            }
            finally
            {
                output?.Dispose();
            }
        }

        /// <summary>
        /// Splits the procedure at each period outside a quoted text that ends a statement.
        /// </summary>
        private static IEnumerable<string> Statements(string source)
        {
            var inQuotes = false;
            var start = 0;
            for (var i = 0; i < source.Length; i++)
            {
                if (source[i] == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (source[i] == '.' && !inQuotes && (i + 1 == source.Length || char.IsWhiteSpace(source[i + 1])))
                {
                    yield return source.Substring(start, i - start).Trim();
                    start = i + 1;
                }
            }
            if (source.Substring(start).Trim().Length > 0)
            {
                yield return source.Substring(start).Trim();
            }
        }

        private static Match Parse(string statement, string pattern)
        {
            return Regex.Match(statement, "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static string Unquote(Match match)
        {
            return match.Groups[1].Value.Replace("\"\"", "\"");
        }
    }
}
