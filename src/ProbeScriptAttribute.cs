/*
 * Attribute carrying a probe's script name and an optional regex that limits which versions it
 * applies to.
 */
using System;
using System.Text.RegularExpressions;

namespace Brironix.ERPAnalyser.Core
{
    /// <summary>
    /// Allows probes to specify versions that their script supports.
    /// </summary>
    /// <seealso cref="System.Attribute" />
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ProbeScriptAttribute : Attribute
    {
        public string Name { get; }
        public string VersionRegex { get; set; }

        public ProbeScriptAttribute(string name)
        {
            Name = name;
        }

        public bool SupportsVersion(string version)
        {
            // No regex means every version matches; otherwise the pattern is unanchored, so
            // '10\.1' also accepts '10.1.400'.
            return (VersionRegex == null || Regex.IsMatch(version, VersionRegex));
        }
    }
}
