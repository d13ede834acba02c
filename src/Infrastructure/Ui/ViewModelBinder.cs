/*
 * Registers implicit data templates so that WPF shows each view model with its conventional view.
 * BindAll finds every concrete exported class whose full name ends in ViewModel and asks
 * ViewFinder for its view. It then adds a DataTemplate keyed by the view model type to the
 * application resources.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace JalreTor.Infrastructure.Ui
{
    public class ViewModelBinder
    {
        private const string ViewModelSuffix = "ViewModel";

        private readonly ViewFinder _viewFinder;

        public ViewModelBinder(ViewFinder viewFinder)
        {
            _viewFinder = viewFinder;
        }

        public void BindAll(Assembly assembly)
        {
            assembly.GetExportedTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && t.ToString().EndsWith(ViewModelSuffix))
                    .Each(Bind);
        }

        private void Bind(Type viewModelType)
        {
            Type viewType = _viewFinder.FindViewType(viewModelType);
            // A view model without a view throws and stops BindAll; templates already added for
            // earlier types stay registered.
            if (viewType == null)
                throw new InvalidOperationException(string.Format("View not found for ViewModel type '{0}'.", viewModelType));

            Bind(viewType, viewModelType);
        }

        private static void Bind(Type viewType, Type viewModelType)
        {
            if (!viewType.IsSubclassOf(typeof(FrameworkElement)))
                throw new ArgumentException(string.Format("View type '{0}' is not a subclass of type '{1}'.", viewType, typeof(FrameworkElement)));

            DataTemplateKey viewModelByViewResourceKey = new DataTemplateKey(viewModelType);
            // An existing template under the same key is kept, so templates defined in XAML take
            // precedence; Application.Current must exist here.
            if (!Application.Current.Resources.Contains(viewModelByViewResourceKey))
                Application.Current.Resources.Add(new DataTemplateKey(viewModelType), new DataTemplate(viewModelType) { VisualTree = new FrameworkElementFactory(viewType) });
        }
    }
}
