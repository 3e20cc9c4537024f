/*
 * Reports the name, version and folder of the assembly that contains this class, reading them from
 * the assembly on each access.
 */
using System;
using System.IO;
using System.Reflection;

namespace QuabeNix
{
    /// <summary>Name, version and folder of an assembly of the program.</summary>
    public sealed class AppInfo
    {
        /// <summary>
        /// This is the assembly holding AppInfo itself, which need not be the one the process
        /// started from.
        /// </summary>
        public static readonly AppInfo Executing = new AppInfo(typeof(AppInfo).Assembly);

        readonly Assembly _assembly;

        AppInfo(Assembly assembly)
        {
            _assembly = assembly;
        }

        public string Name => _assembly.GetName().Name;

        public Version Version => _assembly.GetName().Version;

        public string AssemblyDirectory => Path.GetDirectoryName(_assembly.Location);
    }
}
