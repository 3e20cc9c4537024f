// Stand-in for System.ServiceProcess.ServiceController on the Windows host, over the services of the machine folder
// (see ServiceDatabase).
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using WindowsHost;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public class ServiceController : IDisposable
    {
        readonly string _name;
        JsonObject _service;

        public ServiceController(string name)
        {
            _name = name;
        }

        public static ServiceController[] GetServices() =>
            ServiceDatabase.All.Select(item => new ServiceController(Host.Text(item, "Name"))).ToArray();

        // Read once, as Windows' controller reads its service's status until it is refreshed.
        JsonObject Service => _service ??= ServiceDatabase.Find(_name)
                              ?? throw new InvalidOperationException("Service " + _name + " was not found on computer '.'.", new Win32Exception(1060));

        public string ServiceName => Host.Text(Service, "Name");

        public string DisplayName => Host.Text(Service, "DisplayName");

        public bool CanPauseAndContinue => ServiceDatabase.Value<bool>(Service, "CanPauseAndContinue");

        public ServiceControllerStatus Status => Enum.Parse<ServiceControllerStatus>(Host.Text(Service, "Status"));

        public void Dispose() { }
    }
}
