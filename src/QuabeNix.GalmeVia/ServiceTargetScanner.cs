/*
 * Records each installed service as a row in the Services table. Scan creates the table first,
 * then ScanServices lists services through ServiceController, opens each one through a single
 * service control manager handle, and reads its configuration into an unmanaged buffer.
 * GetServiceConfig grows that buffer once if needed and returns a failure as an exception instead
 * of throwing it. That lets the error be stored in the service's row while the scan goes on.
 * Descriptions come from one WMI query made before the loop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using QuabeNix.Data;
using QuabeNix.Diagnostics;

namespace QuabeNix.GalmeVia
{
    [TargetScanner("Services", "Services")]
    internal sealed class ServiceTargetScanner : TargetScanner
    {
        /// <summary>
        /// Access mask passed to OpenSCManager. The manager handle is used only to open services
        /// for configuration queries and is then closed.
        /// </summary>
        private const int GENERIC_READ = 131092;

        /// <summary>
        /// Builds a map from service name to description. Any failure, including a duplicate name
        /// that makes ToDictionary throw, is logged at debug level and yields an empty map.
        /// Descriptions are then just missing and the scan still runs.
        /// </summary>
        private static Dictionary<string, string> GetDescriptions()
        {
            try
            {
                return Wmi.Query("select Description, Name from Win32_Service")
                    .ToDictionary(item => item["Name"].AsString(), item => item["Description"].AsString());
            }
            catch (Exception ex)
            {
                Log.Current.Debug(ex);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Fills the caller's buffer with a service's configuration. The buffer is passed by ref
        /// because it may be freed and replaced by a larger one, so the caller must free whichever
        /// pointer it ends up holding. If both attempts fail, it returns null and sets exception,
        /// with the service name stored in its Data.
        /// </summary>
        private static Win32.QUERY_SERVICE_CONFIG? GetServiceConfig(
            string serviceName,
            IntPtr serviceHandle,
            ref IntPtr buffer,
            uint bufferSize,
            out Exception exception)
        {
            exception = null;
            if (Win32.QueryServiceConfig(serviceHandle, buffer, bufferSize, out var result))
            {
                return (Win32.QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(buffer, typeof(Win32.QUERY_SERVICE_CONFIG));
            }

            // After error 122, the first call has left a byte count in result. The old buffer is
            // released, one of exactly that size is allocated, and the query is retried once.
            if (Marshal.GetLastWin32Error() == 122)
            {
                Marshal.FreeHGlobal(buffer);
                buffer = Marshal.AllocHGlobal((int)result);
                if (Win32.QueryServiceConfig(serviceHandle, buffer, result, out result))
                {
                    return (Win32.QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(buffer, typeof(Win32.QUERY_SERVICE_CONFIG));
                }
            }

            // The error code read here comes from whichever call failed last, either the first
            // attempt or the retry.
            exception = Win32.NewWin32Exception(Marshal.GetLastWin32Error(), "QueryServiceConfig");
            exception.Data["Service"] = serviceName;
            return null;
        }

        public override void Scan()
        {
            Schema();
            ScanServices();
        }

        /// <summary>
        /// Opens the manager once, then for each service opens a handle, reads its configuration
        /// and start details, and inserts one row. Nested finally blocks free the buffer, the
        /// service handle and the manager handle, so an exception from one service still releases
        /// them before it propagates. bytesNeeded is shared by both QueryServiceConfig2 calls.
        /// </summary>
        private static void ScanServices()
        {
            uint bytesNeeded = 0;
            var descriptions = GetDescriptions();
            var scManager = Win32.OpenSCManager(null, null, GENERIC_READ);
            if (scManager == IntPtr.Zero)
            {
                throw Win32.NewWin32Exception(Marshal.GetLastWin32Error(), "OpenSCManager");
            }
            try
            {
                foreach (var serviceController in ServiceController.GetServices())
                {
                    var service = Win32.OpenService(
                        scManager,
                        serviceController.ServiceName,
                        Win32.SERVICE_ACCESS.SERVICE_QUERY_CONFIG);
                    // A service that fails to open with error 1060 or 5 is skipped and gets no
                    // row. Any other error aborts the whole scan.
                    if (service == IntPtr.Zero)
                    {
                        var error = Marshal.GetLastWin32Error();
                        if (error != 1060 && error != 5)
                        {
                            var exception = Win32.NewWin32Exception(error, "OpenService");
                            exception.Data["Service"] = serviceController.ServiceName;
                            throw exception;
                        }
                    }
                    else
                    {
                        try
                        {
                            // 4095 bytes is the starting size. GetServiceConfig may swap this
                            // pointer for a bigger allocation, and the finally below frees
                            // whichever one is held.
                            var configBuffer = Marshal.AllocHGlobal(4095);
                            try
                            {
                                var config = GetServiceConfig(serviceController.ServiceName, service, ref configBuffer, 4095U, out var exception);
                                // config is null when the query failed. The row is still written,
                                // with that exception saved in the Error column.
                                var account = (config?.lpServiceStartName).AsString();
                                // A local account such as .\svc is rewritten with the machine
                                // name, so on a machine named PC1 it becomes PC1\svc.
                                if (account.StartsWith(".\\", StringComparison.Ordinal))
                                {
                                    account = account.Replace(".\\", Environment.MachineName + "\\");
                                }
                                var startMode = string.Empty;
                                // Start type codes 0 to 4 map to names. Any other code, or a null
                                // config, leaves startMode empty.
                                switch (config?.dwStartType)
                                {
                                    case 0:
                                        startMode = "Boot";
                                        break;
                                    case 1:
                                        startMode = "System";
                                        break;
                                    case 2:
                                        startMode = "Auto";
                                        var delayedAutoStartBuffer = Marshal.AllocHGlobal(4095);
                                        try
                                        {
                                            // Info level 3 is read as a delayed auto-start
                                            // structure. If its flag is set, the mode becomes
                                            // "Auto (Delayed Start)". If the query fails, the mode
                                            // stays plain "Auto".
                                            if (Win32.QueryServiceConfig2(service, 3U, delayedAutoStartBuffer, 4095U, ref bytesNeeded) && ((Win32._SERVICE_DELAYED_AUTO_START_INFO)Marshal.PtrToStructure(delayedAutoStartBuffer, typeof(Win32._SERVICE_DELAYED_AUTO_START_INFO))).fDelayedAutostart)
                                            {
                                                startMode += " (Delayed Start)";
                                            }
                                        }
                                        finally
                                        {
                                            Marshal.FreeHGlobal(delayedAutoStartBuffer);
                                        }
                                        break;
                                    case 3:
                                        startMode = "Manual";
                                        var triggerInfoBuffer = Marshal.AllocHGlobal(4095);
                                        try
                                        {
                                            // Info level 8 is read as trigger info. A Manual
                                            // service with at least one trigger becomes "Manual
                                            // (Trigger Start)".
                                            if (Win32.QueryServiceConfig2(service, 8U, triggerInfoBuffer, 4095U, ref bytesNeeded) && ((Win32._SERVICE_TRIGGER_INFO)Marshal.PtrToStructure(triggerInfoBuffer, typeof(Win32._SERVICE_TRIGGER_INFO))).cTriggers > 0U)
                                            {
                                                startMode += " (Trigger Start)";
                                            }
                                        }
                                        finally
                                        {
                                            Marshal.FreeHGlobal(triggerInfoBuffer);
                                        }
                                        break;
                                    case 4:
                                        startMode = "Disabled";
                                        break;
                                }
                                // Each service opens its own connection for its single insert.
                                using (var connection = DatabaseManager.Current.Connect())
                                {
                                    // Status names gain a space before Pending, so StartPending is
                                    // stored as "Start Pending".
                                    connection.Insert(
                                        "Services",
                                        (ColumnNames)"Name, Title, Account, StartMode, PathName, Description, AcceptPause, State, Error",
                                        serviceController.ServiceName,
                                        Utility.CleanSpecial(serviceController.DisplayName),
                                        account,
                                        startMode,
                                        (config?.lpBinaryPathName).AsString(),
                                        descriptions.GetValue(serviceController.ServiceName),
                                        serviceController.CanPauseAndContinue,
                                        serviceController.Status.ToString().Replace("Pending", " Pending"),
                                        Error.Create(exception));
                                }
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(configBuffer);
                            }
                        }
                        finally
                        {
                            Win32.CloseServiceHandle(service);
                        }
                    }
                }
            }
            finally
            {
                Win32.CloseServiceHandle(scManager);
            }
        }

        private static void Schema()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Schema.CreateTable(
                    "Services",
                    null,
                    "Name",
                    "Title",
                    "Account",
                    "StartMode",
                    "PathName",
                    "Description",
                    "AcceptPause",
                    "State",
                    "Error");
            }
        }
    }
}
