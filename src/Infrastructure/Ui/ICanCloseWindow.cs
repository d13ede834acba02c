/*
 * Gives a view model, write-only, the callback that closes its window with a nullable result.
 */
using System;

namespace JalreTor.Infrastructure.Ui
{
  public interface ICanCloseWindow
  {
    Action<bool?> CloseWindowCallback { set; }
  }
}
