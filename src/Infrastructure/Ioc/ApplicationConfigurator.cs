/*
 * Collects assemblies, prebuilt instances and Autofac modules through chained With* calls, then
 * builds an Autofac container once in Configure. Configure registers the instances, modules, a
 * service locator and the container itself. It then scans each assembly for modules and
 * IModuleInitializer types in one pass, and for other types in a second pass. After the build it
 * runs every initializer and returns the locator. The With* calls must come before Configure,
 * since later additions are never registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Core;

namespace JalreTor.Infrastructure.Ioc
{
    public class ApplicationConfigurator
    {
        private readonly List<Assembly> _assemblies = new List<Assembly>();
        /// <summary>
        /// Keyed by the instance itself, so calling WithInstance again for the same object adds to
        /// its service list rather than creating a second registration.
        /// </summary>
        private readonly Dictionary<object, List<Type>> _instances = new Dictionary<object, List<Type>>();
        private readonly HashSet<global::Autofac.Module> _modules = new HashSet<global::Autofac.Module>();
        private bool _configured = false;

        public ApplicationConfigurator WithAssemblies(IEnumerable<Assembly> assemblies)
        {
            foreach (Assembly a in assemblies)
            {
                // Duplicates throw, but assemblies earlier in the same sequence stay added.
                if (_assemblies.Contains(a))
                    throw new InvalidOperationException(string.Format("Assembly {0} already added.", a));

                _assemblies.Add(a);
            }
            return this;
        }

        public ApplicationConfigurator WithAssembly(Assembly assembly)
        {
            return WithAssemblies(new[] { assembly });
        }

        public ApplicationConfigurator WithInstance(object instance)
        {
            return WithInstance(instance, instance.GetType());
        }

        public ApplicationConfigurator WithInstance<TService>(object instance)
        {
            return WithInstance(instance, typeof(TService));
        }

        public ApplicationConfigurator WithModule(global::Autofac.Module module)
        {
            // A HashSet, so adding the same module instance twice registers it once.
            _modules.Add(module);
            return this;
        }

        public ApplicationConfigurator WithInstance(object instance, params Type[] serviceTypes)
        {
            if (instance == null)
                throw new ArgumentNullException("instance");

            List<Type> instanceServices;

            if (!_instances.TryGetValue(instance, out instanceServices))
            {
                instanceServices = new List<Type>();
                _instances.Add(instance, instanceServices);
            }

            instanceServices.AddRange(serviceTypes);

            return this;
        }

        public IServiceLocator Configure()
        {
            if (_configured)
                throw new InvalidOperationException("Application already configured.");

            _configured = true;

            // Captured by the lambda registered below and assigned only after Build, so resolving
            // the container returns the built one.
            IContainer container = null;
            var builder = new ContainerBuilder();

            _instances.Each(i => builder.RegisterInstance(i.Key).As(i.Value.ToArray()));
            _modules.Each(m => builder.RegisterModule(m));
            builder.Register(c => CreateServiceLocator(c.Resolve<IComponentContext>()));
            // ExternallyOwned keeps the container from disposing itself when it is disposed.
            builder.Register(c => container).SingleInstance().ExternallyOwned();

            // Register assembly modules and module initializers first since these usually happens to register "base" things.
            _assemblies.Each(a => RegisterAssemblyModulesAndInitializers(builder, a));
            // Register other types. These usually happens to make use of "base" things registered before.
            _assemblies.Each(a => RegisterOtherTypes(builder, a));

            container = builder.Build();

            // Initializers run only after the whole container is built, so each can resolve
            // anything registered in any pass.
            container.Resolve<IEnumerable<IModuleInitializer>>().Each(mc => mc.Initialize());

            return container.Resolve<IServiceLocator>();
        }

        private void RegisterAssemblyModulesAndInitializers(ContainerBuilder builder, Assembly assembly)
        {
            // Register all assembly modules (modules inheriting from global::Autofac.Module).
            assembly.GetExportedTypes().Where(t => t.BaseType == typeof(global::Autofac.Module)).
                Each(t => builder.RegisterModule((global::Autofac.Module)Activator.CreateInstance(t)));

            // Register all module initializers.
            assembly.GetExportedTypes().Where(t => t.ImplementsInterface<IModuleInitializer>()).
                Each(t => builder.RegisterType(t).As<IModuleInitializer>().SingleInstance());
        }

        /// <summary>
        /// Extension point for subclasses; it runs once per assembly after every assembly's modules
        /// and initializers are registered.
        /// </summary>
        protected virtual void RegisterOtherTypes(ContainerBuilder builder, Assembly assembly)
        {
        }

        protected IServiceLocator CreateServiceLocator(IComponentContext componentContext)
        {
            return new AutofacServiceLocator(componentContext);
        }
    }
}
