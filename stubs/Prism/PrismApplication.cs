// Stand-in for Prism.DryIoc.PrismApplication (Prism.DryIoc / Prism.Wpf), not the real library: builds the container,
// registers the Prism services, calls RegisterTypes and CreateShell, and shows the shell.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism.DryIoc
{
    /// <summary>
    /// Only these Prism services are registered here; the real PrismApplication also registers
    /// module, region adapter and navigation services.
    /// </summary>
    public abstract class PrismApplication : Application
    {
        public IContainerProvider Container { get; private set; } = null!;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var container = new ContainerExtension();
            Container = container;
            IContainerRegistry registry = container;
            registry.RegisterInstance<IContainerExtension>(container);
            registry.RegisterInstance<IContainerProvider>(container);
            registry.RegisterInstance<IContainerRegistry>(container);
            registry.RegisterSingleton<IEventAggregator, EventAggregator>();
            registry.RegisterInstance<IRegionManager>(RegionManager.Default);
            registry.RegisterSingleton<IDialogService, DialogService>();
            ViewModelLocator.Resolver = container.Resolve;
            RegionManager.ViewResolver = name => container.Resolve(typeof(object), name);

            RegisterTypes(registry);
            var shell = CreateShell();
            if (shell == null) return;
            RegionManager.SetRegionManager(shell, Container.Resolve<IRegionManager>());
            MainWindow = shell;
            shell.Show();
        }

        protected abstract Window CreateShell();
        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);
    }
}
