using System;
using System.Diagnostics;
using System.Threading;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling
{
    /// <summary>
    /// Times named sections; one that takes over a second is written to the application log with
    /// the names of the sections around it.
    /// </summary>
    public static class Profiler
    {
        private static readonly TimeSpan SlowSection = TimeSpan.FromSeconds(1);
        private static readonly AsyncLocal<Section> Current = new AsyncLocal<Section>();

        /// <summary>
        /// A section nested in the current one.
        /// </summary>
        public static IDisposable Task(string name)
        {
            var parent = Current.Value;
            return Current.Value = new Section(parent == null ? name : $"{parent.Path} > {name}", parent);
        }

        /// <summary>
        /// A new top-level section.
        /// </summary>
        public static IDisposable NewTask(string name)
        {
            return Current.Value = new Section(name, null);
        }

        private sealed class Section : IDisposable
        {
            private readonly Section _parent;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

            public Section(string path, Section parent)
            {
                Path = path;
                _parent = parent;
            }

            public string Path { get; }

            public void Dispose()
            {
                Current.Value = _parent;
                if (_stopwatch.Elapsed > SlowSection)
                {
                    ApplicationLog.WriteInfo($"Profiler: {Path} took {_stopwatch.ElapsedMilliseconds} ms");
                }
            }
        }
    }
}
