/*
 * Display side of the log, which appends, updates or clears already formatted text.
 */
namespace JalreTor.Log
{
  public interface ILogView
  {
    void AppendToLog(string text);
    void UpdateLog(string text);
    void ClearLog();
  }
}
