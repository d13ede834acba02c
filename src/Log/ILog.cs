/*
 * Log sink that takes format strings with arguments and can add, update or clear entries.
 */
namespace JalreTor.Log
{
  public interface ILog
  {
    void Add(string format, params object[] args);
    void Update(string format, params object[] args);
    void Clear();
  }
}
