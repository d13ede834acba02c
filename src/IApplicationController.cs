/*
 * Contract for starting the application and for exiting it.
 */
namespace JalreTor
{
  public interface IApplicationController
  {
    void Run();
    void Exit();
  }
}
