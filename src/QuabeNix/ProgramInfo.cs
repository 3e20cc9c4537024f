using System;
using System.Collections.Concurrent;
using System.IO;
using QuabeNix.Diagnostics;
using QuabeNix.Management;

namespace QuabeNix
{
    /// <summary>The running program: its registered services and its last words when it fails.</summary>
    public class ProgramInfo : IProgramInfo
    {
        readonly ConcurrentDictionary<Type, Func<object>> _factories = new ConcurrentDictionary<Type, Func<object>>();

        public static IProgramInfo Root { get; private set; }

        public static void Initialize<T>(bool show) where T : ProgramInfo, new()
        {
            Root = new T();
            if (show)
            {
                Console.WriteLine("{0} {1}", AppInfo.Executing.Name, AppInfo.Executing.Version);
            }
        }

        public void Register<T>(Func<T> factory) => _factories[typeof(T)] = () => factory();

        public T Resolve<T>() =>
            _factories.TryGetValue(typeof(T), out var factory)
                ? (T)factory()
                : throw new InvalidOperationException("Nothing is registered for " + typeof(T).Name);

        /// <summary>Records a fatal error in the log and in LastWill.log beside the program, without failing itself.</summary>
        public static void TryLogLastWillAndTestament(Exception exception, string message)
        {
            try
            {
                Log.Current.Error(message);
                Log.Current.Error(exception);
                File.AppendAllText(Path.Combine(AppInfo.Executing.AssemblyDirectory, "LastWill.log"),
                    "[{0:u}] {1}{2}{3}{2}".FormatWith(DateTime.Now, message, Environment.NewLine, exception.GetFullStackTrace()));
            }
            catch (Exception)
            {
                // The last will is a last effort; nothing is left to report its failure to.
            }
        }
    }
}
