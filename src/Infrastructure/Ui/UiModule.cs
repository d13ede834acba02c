/*
 * An Autofac module that registers the UI services as single instances, so ViewFinder's cache and
 * the window and dialog managers are shared by every resolved consumer.
 */
using Autofac;

namespace JalreTor.Infrastructure.Ui
{
    public class UiModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ViewFinder>().SingleInstance();
            builder.RegisterType<ViewWindowInitializerFinder>().SingleInstance();
            builder.RegisterType<ViewModelBinder>().SingleInstance();
            // The window and dialog managers resolve through interfaces; the other types resolve
            // by class.
            builder.RegisterType<WindowManager>().As<IWindowManager>().SingleInstance();
            builder.RegisterType<DialogManager>().As<IDialogManager>().SingleInstance();
        }
    }
}
