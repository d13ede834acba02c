/*
 * Adapts IServiceLocator calls onto an Autofac component context. Keyed lookups map to named
 * registrations, and lookups of all instances map to Autofac's implicit IEnumerable support.
 * Unregistered services surface as Autofac's resolution exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using global::Autofac;

namespace JalreTor.Infrastructure.Ioc
{
    public class AutofacServiceLocator : IServiceLocator
    {
        private readonly IComponentContext _componentContext;

        public AutofacServiceLocator(IComponentContext componentContext)
        {
            _componentContext = componentContext;
        }

        public IEnumerable<TService> GetAllInstances<TService>()
        {
            return _componentContext.Resolve<IEnumerable<TService>>();
        }

        public TService GetInstance<TService>()
        {
            return _componentContext.Resolve<TService>();
        }

        public TService GetInstance<TService>(string key)
        {
            return _componentContext.ResolveNamed<TService>(key);
        }

        public IEnumerable<object> GetAllInstances(Type serviceType)
        {
            // Closes IEnumerable<> over the runtime type, for example IEnumerable<IFoo>. Autofac
            // then returns every registration, which is cast to object.
            return ((System.Collections.IEnumerable)_componentContext.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).Cast<object>();
        }

        public object GetInstance(Type serviceType)
        {
            return _componentContext.Resolve(serviceType);
        }

        public object GetInstance(Type serviceType, string key)
        {
            return _componentContext.ResolveNamed(key, serviceType);
        }
    }
}
