/*
 * Declares an attached string property, Name, that XAML can set on any element through the static
 * GetName and SetName accessors.
 */
using System;
using System.Windows;

namespace JalreTor.Infrastructure.Ui
{
    public class ViewModelExtension : DependencyObject
    {
        /// <summary>
        /// The metadata supplies a non-null default, so GetName on an element where the property
        /// was never set does not return null.
        /// </summary>
        public static readonly DependencyProperty NameProperty = DependencyProperty.RegisterAttached("Name", typeof(string), typeof(ViewModelExtension), new FrameworkPropertyMetadata(""));

        public static String GetName(DependencyObject obj)
        {
            return (String)obj.GetValue(NameProperty);
        }

        public static void SetName(DependencyObject obj, String value)
        {
            obj.SetValue(NameProperty, value);
        }
    }
}
