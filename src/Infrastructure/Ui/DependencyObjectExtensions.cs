/*
 * Helpers for searching the visual tree. FindAncestor climbs parent links through VisualTreeHelper
 * until it reaches an object of the requested type or the top of the tree. FindVisualTree searches
 * descendants depth first and returns the first match of a predicate, of a name or of a property
 * value.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace JalreTor.Infrastructure.Ui
{
    public static class DependencyObjectExtensions
    {
        public static T FindAncestor<T>(this DependencyObject dependencyObject) where T : DependencyObject
        {
            return FindAncestor(dependencyObject, typeof(T)) as T;
        }

        public static DependencyObject FindAncestor(this DependencyObject dependencyObject, Type ancestorType)
        {
            // IsSubclassOf excludes the type itself, so the ancestor type must strictly derive
            // from DependencyObject.
            if (!ancestorType.IsSubclassOf(typeof(DependencyObject)))
                throw new ArgumentException(string.Format("Parameter ancestoryType '{0}' must be a DependencyObject", ancestorType));

            // Walk the visual tree up until we find a DependencyObject that is the same type as ancestorType.
            if (dependencyObject == null || dependencyObject.GetType() == ancestorType || dependencyObject.GetType().IsSubclassOf(ancestorType))
                return dependencyObject;

            // Reached only when the current object is not a match. The starting object is tested
            // first, so an element of the requested type returns itself, and null above the top of
            // the tree ends the recursion with null.
            return FindAncestor(VisualTreeHelper.GetParent(dependencyObject), ancestorType);
        }

        public static DependencyObject FindVisualTree(this DependencyObject root, string name)
        {
            return FindVisualTree(root, FrameworkElement.NameProperty, name);
        }

        public static DependencyObject FindVisualTree(this DependencyObject root, DependencyProperty dependencyProperty, object value)
        {
            // Equals compares boxed values by value, so e.g. a name string matches an equal string
            // instance.
            return FindVisualTree(root, dependencyObject => dependencyObject != null && Equals(dependencyObject.GetValue(dependencyProperty), value));
        }

        public static DependencyObject FindVisualTree(this DependencyObject root, Func<DependencyObject, bool> find)
        {
            // The search is pre-order: each child is tested before its own descendants, and root
            // itself is never tested. E.g. a match three levels under the first child wins over a
            // match directly under the second child.
            Int32 count = VisualTreeHelper.GetChildrenCount(root);
            for (Int32 i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (find(child))
                    return child;

                DependencyObject grandChild = FindVisualTree(child, find);
                if (grandChild != null)
                    return grandChild;
            }
            return null;
        }
    }
}
