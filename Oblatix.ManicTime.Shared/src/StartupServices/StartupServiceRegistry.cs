using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Shared.StartupServices
{
    /// <summary>
    /// The startup service types in the order they were added.
    /// </summary>
    public class StartupServiceRegistry : IStartupServiceRegistry
    {
        private readonly List<Type> _serviceTypes = new List<Type>();

        public IReadOnlyList<Type> ServiceTypes => _serviceTypes;

        public IStartupServiceRegistry Add<T>() where T : IStartupService
        {
            _serviceTypes.Add(typeof(T));
            return this;
        }
    }
}
