/*
 * When its trigger fires, this action calls a public void instance method by name on a target
 * object, passing zero or one argument. The target is ActionTarget if set, else the associated
 * element's DataContext, else the element itself. The resolved MethodInfo is cached in the action
 * instance under the target type and method name. A null entry is cached when no single method
 * matches, so the reflection lookup runs once per key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interactivity;

namespace JalreTor.Infrastructure.Ui
{
    public class ActionEvent : TriggerAction<FrameworkElement>
    {
        public static readonly DependencyProperty ActionTargetProperty = DependencyProperty.Register("ActionTarget", typeof(object), typeof(ActionEvent), new UIPropertyMetadata(null));
        public static readonly DependencyProperty ActionMethodProperty = DependencyProperty.Register("ActionMethod", typeof(string), typeof(ActionEvent), new UIPropertyMetadata(null));
        public static readonly DependencyProperty ActionParameterProperty = DependencyProperty.Register("ActionParameter", typeof(object), typeof(ActionEvent), new UIPropertyMetadata(null));

        /// <summary>
        /// A marker compared by reference: when ActionParameter is set to this object, the
        /// trigger's own parameter, such as event args, is passed instead.
        /// </summary>
        public static object EventArgsAsParameter = new object();
        
        /// <summary>
        /// Keyed by the target type's full name, a dot and the method name; a null value records a
        /// failed lookup, so later invocations return without searching again.
        /// </summary>
        private readonly Dictionary<string, MethodInfo> _targetMethodCache = new Dictionary<string, MethodInfo>();

        public object ActionTarget
        {
            get
            {
                return GetValue(ActionTargetProperty);
            }
            set
            {
                SetValue(ActionTargetProperty, value);
            }
        }

        public string ActionMethod
        {
            get
            {
                return (string)GetValue(ActionMethodProperty);
            }
            set
            {
                SetValue(ActionMethodProperty, value);
            }
        }

        public object ActionParameter
        {
            get
            {
                return GetValue(ActionParameterProperty);
            }
            set
            {
                SetValue(ActionParameterProperty, value);
            }
        }

        protected override void Invoke(object parameter)
        {
            string methodName = ActionMethod;
            object target = ActionTarget ?? (AssociatedObject != null ? AssociatedObject.DataContext ?? AssociatedObject : null);
            // Nothing happens without a method name or a target that can be resolved.
            if (string.IsNullOrEmpty(methodName) || target == null)
                return;

            string targetMethodKey = target.GetType().FullName + "." + methodName;
            MethodInfo targetMethodInfo;
            if (!_targetMethodCache.TryGetValue(targetMethodKey, out targetMethodInfo))
            {
                MethodInfo[] methodInfo = target.GetType().GetMethods().Where(m => m.IsPublic
                                                                                && !m.IsStatic
                                                                                && m.Name == methodName
                                                                                && m.ReturnParameter != null
                                                                                && m.ReturnParameter.ParameterType == typeof(void)
                                                                                && m.GetParameters().Length <= 1).ToArray();

                // Both no match and more than one candidate count as failure, e.g. Save()
                // alongside Save(object) leaves the action doing nothing.
                if (methodInfo.Length == 1)
                {
                    targetMethodInfo = methodInfo[0];
                    _targetMethodCache.Add(targetMethodKey, targetMethodInfo);
                }
                else
                {
                    _targetMethodCache.Add(targetMethodKey, null);
                }
            }

            if (targetMethodInfo != null)
                targetMethodInfo.Invoke(target, targetMethodInfo.GetParameters().Length == 0 ? null : new object[] { ActionParameter == ActionEvent.EventArgsAsParameter ? parameter : ActionParameter });
        }
    }
}
