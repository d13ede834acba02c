/*
 * Maps a view model type to its view type by naming convention, searching the view model's own
 * assembly, and remembers each answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace JalreTor.Infrastructure.Ui
{
    public class ViewFinder
    {
        private readonly Dictionary<Type, Type> _viewModelViews = new Dictionary<Type, Type>();

        private const string ViewModelSuffix = "ViewModel";
        private const string ViewSuffix = "View";

        public Type FindViewType(Type viewModelType)
        {
            // ToString gives the namespace-qualified name, so both this check and the later match
            // use full names.
            if (!viewModelType.ToString().EndsWith(ViewModelSuffix))
                throw new ArgumentException(string.Format("ViewModel type name '{0}' does not end with '{1}'.", viewModelType, ViewModelSuffix));

            Type viewType;
            // A lookup that found nothing is cached as null too, so it is not retried.
            if (!_viewModelViews.TryGetValue(viewModelType, out viewType))
            {
                viewType = GetViewType(viewModelType);
                _viewModelViews.Add(viewModelType, viewType);
            }
            return viewType;
        }

        private static Type GetViewType(Type viewModelType)
        {
            // E.g. App.Shell.ShellViewModel gives App.Shell.ShellView, provided RemoveFromEnd
            // drops the trailing suffix.
            string viewTypeName = viewModelType.ToString().RemoveFromEnd(ViewModelSuffix) + ViewSuffix;

            // The match must be a concrete exported class deriving from FrameworkElement with
            // exactly that full name; the first match wins.
            return viewModelType.Assembly.GetExportedTypes()
                                .Where(t => t.IsClass && !t.IsAbstract && t.ToString() == viewTypeName && t.IsSubclassOf(typeof(FrameworkElement)))
                                .FirstOrDefault();
        }
    }
}
