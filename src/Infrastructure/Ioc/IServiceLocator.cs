/*
 * Resolves services by generic type or by Type, optionally selected by a string key, and can
 * return all instances of a service.
 */
using System;
using System.Collections.Generic;

namespace JalreTor.Infrastructure.Ioc
{
  public interface IServiceLocator
  {
    IEnumerable<TService> GetAllInstances<TService>();

    TService GetInstance<TService>();

    TService GetInstance<TService>(string key);

    IEnumerable<object> GetAllInstances(Type serviceType);

    object GetInstance(Type serviceType);

    object GetInstance(Type serviceType, string key);
  }
}
