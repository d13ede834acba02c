/*
 * Finds a window initializer for a view model by naming convention and caches the result per view
 * model type. For example, Shop.OrderViewModel maps to a concrete exported
 * Shop.OrderWindowInitializer in the same assembly that implements IWindowInitializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalreTor.Infrastructure.Ui
{
    public class ViewWindowInitializerFinder
    {
        private const string ViewModelSuffix = "ViewModel";
        private const string WindowInitializerSuffix = "WindowInitializer";

        private readonly Dictionary<Type, Type> _viewModelWindowInitializers = new Dictionary<Type, Type>();

        public Type FindWindowInitializerType(Type viewModelType)
        {
            // The full type name, including its namespace, is checked. Any type not ending in
            // ViewModel throws instead of returning null.
            if (!viewModelType.ToString().EndsWith(ViewModelSuffix))
                throw new ArgumentException(string.Format("ViewModel type name '{0}' does not end with '{1}'.", viewModelType, ViewModelSuffix));

            Type windowInitializerType;

            if (!_viewModelWindowInitializers.TryGetValue(viewModelType, out windowInitializerType))
            {
                windowInitializerType = GetWindowInitializerType(viewModelType);
                // A null result is cached too, so a view model without an initializer is searched
                // for only once.
                _viewModelWindowInitializers.Add(viewModelType, windowInitializerType);
            }

            return windowInitializerType;
        }

        private static Type GetWindowInitializerType(Type viewModelType)
        {
            string windowInitializerTypeName = viewModelType.ToString().RemoveFromEnd(ViewModelSuffix) + WindowInitializerSuffix;
            return (from t in viewModelType.Assembly.GetExportedTypes()
                    where t.IsClass && !t.IsAbstract && (t.ToString() == windowInitializerTypeName) && t.ImplementsInterface<IWindowInitializer>()
                    select t).FirstOrDefault();
        }
    }
}
