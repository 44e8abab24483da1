namespace Brironix.ERPAnalyser.Core
{
  public interface ILogger
  {
    /// <summary>
    /// Logs an entry to the logging system
    /// </summary>
    /// <param name="entry">The entry you want to log</param>
    void Log(LogEntry entry);
  }
}
