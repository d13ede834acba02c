/*
 * Reflection helpers that check how a type relates to interfaces and generic base classes.
 * Interface checks go through EnumerateInterfaceTypes. It matches either one exact closed
 * interface or, for an open generic definition, every closed interface built from it.
 * IsSubclassOfOpenGeneric walks the base-class chain instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalreTor.Infrastructure
{
    public static class TypeExtensions
    {
        public static bool ImplementsInterface<TInterface>(this Type type)
        {
            return type.ImplementsInterface(typeof(TInterface));
        }

        public static bool ImplementsInterface(this Type type, Type interfaceType)
        {
            return type.EnumerateInterfaceTypes(interfaceType).Any();
        }

        public static IEnumerable<Type> EnumerateInterfaceTypes<TInterface>(this Type type)
        {
            return type.EnumerateInterfaceTypes(typeof(TInterface));
        }

        public static IEnumerable<Type> EnumerateInterfaceTypes(this Type type, Type interfaceType)
        {
            if (!interfaceType.IsInterface)
                throw new ArgumentException(string.Format("Type {0} is not interface.", interfaceType));

            // E.g. for List<int>, passing IEnumerable<> yields IEnumerable<int>, while passing
            // IEnumerable<int> yields only that exact type.
            return
                interfaceType.IsOpenGeneric()
                    ? type.GetInterfaces().Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == interfaceType)
                    : type.GetInterfaces().Where(t => t == interfaceType);
        }

        public static bool IsSubclassOfOpenGeneric(this Type type, Type openGenericAncestorType)
        {
            if (!openGenericAncestorType.IsOpenGeneric())
                throw new ArgumentException(string.Format("Type {0} is not open generic type.", openGenericAncestorType));

            // The walk starts at the type itself, so typeof(List<int>) matches List<>; interfaces
            // are not examined.
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == openGenericAncestorType)
                    return true;
            }

            return false;
        }

        public static bool IsOpenGeneric(this Type type)
        {
            // Generic parameters have a null FullName, so IList<> counts as open and IList<int>
            // does not.
            return type.IsGenericType && type.GetGenericArguments().All(t => t.FullName == null);
        }
    }
}
