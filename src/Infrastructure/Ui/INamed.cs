/*
 * Gives an object a string name that can be read and set.
 */
namespace JalreTor.Infrastructure.Ui
{
  public interface INamed
  {
    string Name { get; set; }
  }
}
