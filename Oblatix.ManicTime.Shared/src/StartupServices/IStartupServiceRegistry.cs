namespace Oblatix.ManicTime.Shared.StartupServices
{
    public interface IStartupServiceRegistry
    {
        /// <summary>
        /// Returns a registry, so calls can chain in start order.
        /// </summary>
        IStartupServiceRegistry Add<T>() where T : IStartupService;
    }
}
