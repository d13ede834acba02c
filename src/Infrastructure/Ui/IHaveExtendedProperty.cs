/*
 * Exposes a single read-write untyped value that can be attached to an object.
 */
namespace JalreTor.Infrastructure.Ui
{
  public interface IHaveExtendedProperty
  {
    object ExtendedProperty { get; set; }
  }
}
