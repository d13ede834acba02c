/*
 * Describes a module view model by its display name and the permission it requires.
 */
namespace JalreTor.Infrastructure.Ui
{
  public interface IModuleViewModel
  {
    string DisplayName { get; }
    string RequiredPermission { get; }
  }
}
