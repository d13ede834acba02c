/*
 * Contract for a module's setup step, which takes no arguments and returns nothing.
 */
namespace JalreTor.Infrastructure.Ioc
{
  public interface IModuleInitializer
  {
    void Initialize();
  }
}
