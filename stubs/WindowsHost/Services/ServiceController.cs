// Stand-in for System.ServiceProcess.ServiceController on the Windows host.
using System;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name) => throw new NotImplementedException();
        public static ServiceController[] GetServices() => throw new NotImplementedException();
        public string ServiceName => throw new NotImplementedException();
        public string DisplayName => throw new NotImplementedException();
        public bool CanPauseAndContinue => throw new NotImplementedException();
        public ServiceControllerStatus Status => throw new NotImplementedException();
        public void Dispose() { }
    }
}
