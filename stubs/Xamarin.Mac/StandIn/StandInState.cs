// Stand-in for the macOS SDK: the JSON state file (path in MACOS_STANDIN_STATE) that both stand-ins read.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.Json.Nodes;

namespace StandIn
{
    internal static class StandInState
    {
        private const string Library = "macos";

        /// <summary>
        /// Maps the real macOS frameworks that P/Invokes name to the C stand-in next to this assembly.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
            {
                if (!name.StartsWith("/System/Library/Frameworks/"))
                {
                    return IntPtr.Zero;
                }
                var handle = NativeLibrary.Load(Library, typeof(StandInState).Assembly, null);
                SetStatePath();
                return handle;
            };
        }

        /// <summary>
        /// The state, re-read on each use; null when there is no file. A half-written file throws.
        /// </summary>
        public static JsonNode Read()
        {
            var path = SetStatePath();
            if (path == null || !File.Exists(path))
            {
                return null;
            }
            return JsonNode.Parse(File.ReadAllText(path));
        }

        [DllImport(Library)]
        private static extern void macos_standin_set_state_path([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        /// <summary>
        /// Native getenv does not see variables set in-process, so the C side gets the managed value.
        /// </summary>
        private static string SetStatePath()
        {
            var path = Environment.GetEnvironmentVariable("MACOS_STANDIN_STATE");
            macos_standin_set_state_path(path);
            return path;
        }
    }
}
