/*
 * Probe script base: each instance binds a DataContext to the current environment's default
 * connection string when it is constructed.
 */
using System.Data.Linq;

namespace Brironix.ERPAnalyser.Core
{
    public abstract class ProbeScript<TReturn>
    {
        public abstract TReturn Run();

        protected DataContext Db { get; } = new DataContext(Settings.Current.CurrentEnvironment.SQLDefaultConnectionString);
    }
}
