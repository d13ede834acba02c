/*
 * Opens view models in windows, either as dialogs returning a nullable result or as plain shown
 * windows. Each view model is given by type parameter or as an instance, with an optional icon. It
 * also finds the owning Window for an owner object, builds window titles, and runs actions or
 * functions through an owner.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace JalreTor.Infrastructure.Ui
{
  public interface IWindowManager
  {
    ImageSource DefaultIcon { get; set; }

    string ApplicationName { get; set; }

    bool? ShowDialog<TViewModel>(object owner);

    bool? ShowDialog<TViewModel>(object owner, ImageSource icon);

    bool? ShowDialog(object viewModel, object owner);

    bool? ShowDialog(object viewModel, object owner, ImageSource icon);

    void Show<TViewModel>(object owner);

    void Show<TViewModel>(object owner, ImageSource icon);

    void Show(object viewModel, object owner);

    void Show(object viewModel, object owner, ImageSource icon);

    Window FindWindowOwner(object owner);

    string GetWindowTitle(string title);

    void Invoke(object owner, Action action);
    T Invoke<T>(object owner, Func<T> func);
  }
}
