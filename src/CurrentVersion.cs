/*
 * Holds the executing assembly's version as a string, computed once per process.
 */
using System.Reflection;

namespace Brironix.ERPAnalyser.Core
{
    public static class CurrentVersion
    {
        public static string Value { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
