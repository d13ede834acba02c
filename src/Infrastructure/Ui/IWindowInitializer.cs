/*
 * Contract for configuring a WPF Window that the caller passes in.
 */
using System.Windows;

namespace JalreTor.Infrastructure.Ui
{
  public interface IWindowInitializer
  {
    void Initialize(Window window);
  }
}
