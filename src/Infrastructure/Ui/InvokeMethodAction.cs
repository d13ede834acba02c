/*
 * Calls a named public void instance method, with zero or one argument, on a target whenever the
 * attached trigger fires. The target falls back from Target to the associated element's
 * DataContext and then to the element itself. Method lookups are cached in the action instance by
 * target type and method name, failures included, so reflection runs once per key and later calls
 * only invoke.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interactivity;

namespace JalreTor.Infrastructure.Ui
{
    public class InvokeMethodAction : TriggerAction<FrameworkElement>
    {
        public static readonly DependencyProperty TargetProperty = DependencyProperty.Register("Target", typeof(object), typeof(InvokeMethodAction), new UIPropertyMetadata(null));
        public static readonly DependencyProperty MethodProperty = DependencyProperty.Register("Method", typeof(string), typeof(InvokeMethodAction), new UIPropertyMetadata(null));
        public static readonly DependencyProperty ParameterProperty = DependencyProperty.Register("Parameter", typeof(object), typeof(InvokeMethodAction), new UIPropertyMetadata(null));

        /// <summary>
        /// A marker compared by reference; setting Parameter to it forwards the trigger's own
        /// argument, typically the event args, to the method.
        /// </summary>
        public static object EventArgsAsParameter = new object();
        
        /// <summary>
        /// Keys are the target type's full name, a dot and the method name; null marks a name with
        /// no usable method.
        /// </summary>
        private readonly Dictionary<string, MethodInfo> _methodCache = new Dictionary<string, MethodInfo>();

        public object Target
        {
            get
            {
                return GetValue(TargetProperty);
            }
            set
            {
                SetValue(TargetProperty, value);
            }
        }

        public string Method
        {
            get
            {
                return (string)GetValue(MethodProperty);
            }
            set
            {
                SetValue(MethodProperty, value);
            }
        }

        public object Parameter
        {
            get
            {
                return GetValue(ParameterProperty);
            }
            set
            {
                SetValue(ParameterProperty, value);
            }
        }

        protected override void Invoke(object parameter)
        {
            string method = Method;
            object target = Target ?? (AssociatedObject != null ? AssociatedObject.DataContext ?? AssociatedObject : null);
            // Without a method name or a target there is nothing to call.
            if (string.IsNullOrEmpty(method) || target == null)
                return;

            // Keying by type means a DataContext of another type gets its own lookup, while all
            // instances of one type share an entry.
            string key = target.GetType().FullName + "." + method;
            MethodInfo mi;
            if (!_methodCache.TryGetValue(key, out mi))
            {
                MethodInfo[] methods = target.GetType().GetMethods().Where(m => m.IsPublic
                                                                                && !m.IsStatic
                                                                                && m.Name == method
                                                                                && m.ReturnParameter != null
                                                                                && m.ReturnParameter.ParameterType == typeof(void)
                                                                                && m.GetParameters().Length <= 1).ToArray();

                // Exactly one candidate is required; none, or e.g. Close() together with
                // Close(bool), caches null, and the action then does nothing.
                if (methods.Length == 1)
                {
                    mi = methods[0];
                    _methodCache.Add(key, mi);
                }
                else
                {
                    _methodCache.Add(key, null);
                }
            }

            if (mi != null)
                mi.Invoke(target, mi.GetParameters().Length == 0 ? null : new object[] { Parameter == InvokeMethodAction.EventArgsAsParameter ? parameter : Parameter});
        }
    }
}
