using Autofac;
using Oblatix.ManicTime.Shared.StartupServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking;
using ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories;

namespace Plugins.Mac
{
    /// <summary>
    /// Registers the macOS implementations of the tracker services as single instances, so every
    /// consumer shares one monitor and one set of notification observers.
    /// </summary>
    public class MacPluginsModule : Module
    {
        #region Overrides on Module

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ManicTimeTracker.Mac.MacApplicationGroupValueProvider>().As<ApplicationGroupValueProvider>().SingleInstance();
            builder.RegisterType<DocumentGroupValueProvider>().SingleInstance();
            builder.RegisterType<MacComputerUsageTypeMonitor>().As<IComputerUsageTypeMonitor>().SingleInstance();
            builder.RegisterType<MacInputMonitor>().As<IInputMonitor>().SingleInstance();
            builder.RegisterType<MacVolumeMonitor>().As<IVolumeMonitor>().SingleInstance();
            builder.RegisterType<MacApplicationMonitor>().As<IApplicationMonitor>().SingleInstance();
            builder.RegisterType<BrowserWebSocketService>().SingleInstance();
            // The configurator is exposed both as a startup service and as itself, and both
            // resolve to the same single instance.
            builder.RegisterType<MacPluginsModuleConfigurator>()
                .As<IStartupService>()
                .AsSelf()
                .SingleInstance();
        }

        #endregion
    }
}
