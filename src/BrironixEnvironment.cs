/*
 * Wraps one detected installation, either an E10 environment or a pre-E10 one, behind a single set
 * of properties. The constructor that is used fixes Type, and every property switches on it to
 * read from whichever wrapped object was supplied. Properties that exist for only one kind throw
 * InvalidOperationException when asked of the other, so callers check IsE10 or IsPreE10 first. A
 * few values are derived rather than passed through: the Unicode database flag, the dotted pre-E10
 * version and the database name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Brironix.CloudFactory.EnvironmentDetection;

namespace Brironix.ERPAnalyser.Core
{
    public class BrironixEnvironment
    {
        /// <summary>
        /// Set only by the constructors, so it is always PreE10 or E10, and the default branches
        /// below are reached by no instance these constructors build.
        /// </summary>
        public BrironixEnvironmentType Type { get; }

        /// <summary>
        /// Exactly one of these two is assigned, matching Type; the other stays null.
        /// </summary>
        private E10Environment E10Environment { get; }
        private IPreE10Environment PreE10Environment { get; }

        /// <summary>
        /// Expects a non-null environment; the properties dereference it without checking.
        /// </summary>
        public BrironixEnvironment(E10Environment e10Environment)
        {
            E10Environment = e10Environment;
            Type = BrironixEnvironmentType.E10;
        }

        /// <summary>
        /// Same precondition as the E10 constructor: the argument must be non-null.
        /// </summary>
        public BrironixEnvironment(IPreE10Environment preE10Environment)
        {
            PreE10Environment = preE10Environment;
            Type = BrironixEnvironmentType.PreE10;
        }

        /// <summary>
        /// Pre-E10 installations are named by their search name, E10 ones by their own Name.
        /// </summary>
        public string EnvironmentName
        {
            get
            {
                switch (Type)
                {
                    case BrironixEnvironmentType.PreE10:
                        return PreE10Environment.SearchName;
                    case BrironixEnvironmentType.E10:
                        return E10Environment.Name;
                    default:
                        throw new InvalidOperationException("Invalid environment type.");
                }
            }
        }

        /// <summary>
        /// Checks on Type; use them before reading the kind-specific members below.
        /// </summary>
        public bool IsPreE10 => Type == BrironixEnvironmentType.PreE10;
        public bool IsE10 => Type == BrironixEnvironmentType.E10;

        /// <summary>
        /// True for E10 when HasUnicodeDb is set, and for pre-E10 when the reported DB type is
        /// SQLUnicode.
        /// </summary>
        public bool IsUnicode => DBType == AppServerDBType.SQLUnicode;

        public AppServerDBType DBType
        {
            get
            {
                switch (Type)
                {
                    case BrironixEnvironmentType.PreE10:
                        return PreE10Environment.DBType;
                    case BrironixEnvironmentType.E10:
                        // E10 exposes only a Unicode flag, so it is mapped onto the two SQL
                        // values; any other AppServerDBType value can come only from a pre-E10
                        // source.
                        return E10Environment.HasUnicodeDb ? AppServerDBType.SQLUnicode : AppServerDBType.SQLAnsi;
                    default:
                        throw new InvalidOperationException("Invalid environment type.");
                }
            }
        }

        public string Version
        {
            get
            {
                switch (Type)
                {
                    case BrironixEnvironmentType.PreE10:
                    {
                        // Concatenates the numeric DB level and the patch string; a null patch
                        // adds nothing, leaving only the level.
                        var version = (DBLevel.ToString() + DBPatchLevel);
                        // Only levels of four or more characters are dotted: level 1234 with patch
                        // '5' gives '12345', split into the first character, the next two and the
                        // rest, giving '1.23.45'.
                        if (DBLevel.ToString().Length >= 4)
                        {
                            return new string(version.Take(1).Concat(".").Concat(version.Skip(1).Take(2)).Concat(".")
                                .Concat(version.Skip(3))
                                .ToArray());
                        }
                        // Shorter levels are returned undotted, e.g. level 123 with patch '4'
                        // gives '1234'.
                        return version;
                    }
                    case BrironixEnvironmentType.E10:
                    {
                        // E10 reports its version already formatted, and it is passed through
                        // unchanged.
                        return E10Environment.Version;
                    }
                    default:
                        throw new InvalidOperationException("Invalid environment type.");
                }
            }
        }

        public string DatabaseName
        {
            get
            {
                switch (Type)
                {
                    case BrironixEnvironmentType.PreE10:
                        // For pre-E10 the DSN is returned as the database name.
                        return DSN;
                    case BrironixEnvironmentType.E10:
                        // Parses the E10 connection string with SqlConnectionStringBuilder, so a
                        // malformed string throws here instead of returning a name.
                        return new SqlConnectionStringBuilder(SQLDefaultConnectionString).InitialCatalog;
                    default:
                        throw new InvalidOperationException("Invalid environment type.");
                }
            }
        }

        /// <summary>
        /// ProbeScript opens its DataContext on this connection string, through
        /// Settings.Current.CurrentEnvironment.
        /// </summary>
        public string SQLDefaultConnectionString
        {
            get
            {
                switch (Type)
                {
                    case BrironixEnvironmentType.PreE10:
                        return PreE10Environment.ConnectionString;
                    case BrironixEnvironmentType.E10:
                        return E10Environment.ConnectionString;
                    default:
                        throw new InvalidOperationException("Invalid environment type.");
                }
            }
        }

        /// <summary>
        /// This and the following E10-only members handle only the E10 case; a pre-E10 instance
        /// falls to the default branch and throws.
        /// </summary>
        public string ServerDirectory
        {
            get
            {
                switch (Type)
                {
                    case BrironixEnvironmentType.E10:
                        return E10Environment.ServerDirectory;
                    default:
                        throw new InvalidOperationException("Invalid environment type.");
                }
            }
        }

        public IList<string> AssemblyFileSystem
        {
            get
            {
                switch (Type)
                {
                    case BrironixEnvironmentType.E10:
                        return E10Environment.AssemblyFileSystem;
                    default:
                        throw new InvalidOperationException("Invalid environment type.");
                }
            }
        }

        public IList<string> ExternalsStorage
        {
            get
            {
                switch (Type)
                {
                    case BrironixEnvironmentType.E10:
                        return E10Environment.ExternalsStorage;
                    default:
                        throw new InvalidOperationException("Invalid environment type.");
                }
            }
        }

        public LicenseSource LicenseSource
        {
            get
            {
                switch (Type)
                {
                    case BrironixEnvironmentType.E10:
                        return E10Environment.LicenseSource;
                    default:
                        throw new InvalidOperationException("Invalid environment type.");
                }
            }
        }

        public string LicenseFolder
        {
            get
            {
                switch (Type)
                {
                    case BrironixEnvironmentType.E10:
                        return E10Environment.LicenseFolder;
                    default:
                        throw new InvalidOperationException("Invalid environment type.");
                }
            }
        }

        /// <summary>
        /// Returns the wrapped environment's SSRSUrl value under this name.
        /// </summary>
        public string SSRSBaseUrl
        {
            get
            {
                switch (Type)
                {
                    case BrironixEnvironmentType.E10:
                        return E10Environment.SSRSUrl;
                    default:
                        throw new InvalidOperationException("Invalid environment type.");
                }
            }
        }

        #region PreE10 Properties

        /// <summary>
        /// Pre-E10-only members use throw expressions: an E10 instance throws
        /// InvalidOperationException instead of returning a default.
        /// </summary>
        public string OpenEdgeInstallPath
            => Type == BrironixEnvironmentType.PreE10
                ? PreE10Environment.OpenEdgeInstallPath
                : throw new InvalidOperationException("Invalid environment type.");

        public string OpenEdgeDBPath
            => Type == BrironixEnvironmentType.PreE10
                ? PreE10Environment.OpenEdgeDBPath
                : throw new InvalidOperationException("Invalid environment type.");

        public string ProPFPath
            => Type == BrironixEnvironmentType.PreE10
                ? PreE10Environment.ProPFPath
                : throw new InvalidOperationException("Invalid environment type.");

        public string ProPath
            =>
                Type == BrironixEnvironmentType.PreE10
                    ? PreE10Environment.ProPath
                    : throw new InvalidOperationException("Invalid environment type.");

        public string ProgRootDir
            =>
                Type == BrironixEnvironmentType.PreE10
                    ? PreE10Environment.ProgRootDir
                    : throw new InvalidOperationException("Invalid environment type.");

        public string OpenEdgeVersion
            => Type == BrironixEnvironmentType.PreE10
                ? PreE10Environment.OpenEdgeVersion
                : throw new InvalidOperationException("Invalid environment type.");

        public bool OpenEdgeIs64Bit
            => Type == BrironixEnvironmentType.PreE10
                ? PreE10Environment.OpenEdgeIs64Bit
                : throw new InvalidOperationException("Invalid environment type.");

        /// <summary>
        /// Integer level that Version combines with DBPatchLevel to build the dotted pre-E10
        /// version.
        /// </summary>
        public int DBLevel
            => Type == BrironixEnvironmentType.PreE10
                ? PreE10Environment.DBLevel
                : throw new InvalidOperationException("Invalid environment type.");

        public string DBPatchLevel
            => Type == BrironixEnvironmentType.PreE10
                ? PreE10Environment.DBPatchLevel
                : throw new InvalidOperationException("Invalid environment type.");

        /// <summary>
        /// Returned by DatabaseName for pre-E10 installations.
        /// </summary>
        public string DSN
            => Type == BrironixEnvironmentType.PreE10
                ? PreE10Environment.DSN
                : throw new InvalidOperationException("Invalid environment type.");

        #endregion
    }
}
