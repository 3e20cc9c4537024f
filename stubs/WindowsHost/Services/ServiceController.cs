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

        public ServiceController(string name)
        {
            _name = name;
        }

        public static ServiceController[] GetServices() =>
            ServiceDatabase.All.Select(item => new ServiceController(ServiceDatabase.Text(item, "Name"))).ToArray();

        JsonObject Service => ServiceDatabase.Find(_name)
                              ?? throw new InvalidOperationException("Service " + _name + " was not found on computer '.'.", new Win32Exception(1060));

        public string ServiceName => ServiceDatabase.Text(Service, "Name");

        public string DisplayName => ServiceDatabase.Text(Service, "DisplayName");

        public bool CanPauseAndContinue => ServiceDatabase.Value<bool>(Service, "CanPauseAndContinue");

        public ServiceControllerStatus Status => Enum.Parse<ServiceControllerStatus>(ServiceDatabase.Text(Service, "Status"));

        public void Dispose() { }
    }
}
