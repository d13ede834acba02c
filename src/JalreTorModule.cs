/*
 * Autofac module that registers the application controller as one shared instance, then scans this
 * assembly for view models and window initializers.
 */
using System.Linq;
using System.Reflection;
using Autofac;
using JalreTor.Infrastructure;
using JalreTor.Infrastructure.Ui;
using JalreTor.Infrastructure.Ioc;

namespace JalreTor
{
    public class JalreTorModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ApplicationController>()
                .As<IApplicationController>()
                .SingleInstance();

            builder.RegisterAssemblyTypes(Assembly.GetExecutingAssembly())
                .Where(t => t.IsClass && !t.IsAbstract && t.ToString().EndsWith("ViewModel"));

            builder.RegisterAssemblyTypes(Assembly.GetExecutingAssembly())
                .Where(t => t.ImplementsInterface<IWindowInitializer>());
        }
    }
}
