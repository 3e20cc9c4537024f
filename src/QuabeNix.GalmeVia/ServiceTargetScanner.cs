using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;

namespace QuabeNix.GalmeVia
{
    [TargetScanner("Services", "Services")]
    internal sealed class ServiceTargetScanner : TargetScanner
    {
        private const int GENERIC_READ = 131092;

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

            if (Marshal.GetLastWin32Error() == 122)
            {
                Marshal.FreeHGlobal(buffer);
                buffer = Marshal.AllocHGlobal((int)result);
                if (Win32.QueryServiceConfig(serviceHandle, buffer, result, out result))
                {
                    return (Win32.QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(buffer, typeof(Win32.QUERY_SERVICE_CONFIG));
                }
            }

            exception = Win32.NewWin32Exception(Marshal.GetLastWin32Error(), "QueryServiceConfig");
            exception.Data[(object)"Service"] = (object)serviceName;
            return new Win32.QUERY_SERVICE_CONFIG?();
        }

        public override void Scan()
        {
            Schema();
            ScanServices();
        }

        private static void ScanServices()
        {
            uint bytesNeeded = 0;
            var descriptions = GetDescriptions();
            var scManager = Win32.OpenSCManager((string)null, (string)null, 131092);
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
                    if (service == IntPtr.Zero)
                    {
                        var num = Marshal.GetLastWin32Error();
                        if (num != 1060 && num != 5)
                        {
                            var exception = Win32.NewWin32Exception(num, "OpenService");
                            exception.Data[(object)"Service"] = (object)serviceController.ServiceName;
                            throw exception;
                        }
                    }
                    else
                    {
                        try
                        {
                            var intPtr = Marshal.AllocHGlobal(4095);
                            try
                            {
                                var qconfig = GetServiceConfig(serviceController.ServiceName, service, ref intPtr, 4095U, out var exception);
                                var stringUpper = (qconfig?.lpServiceStartName).AsString();
                                if (stringUpper.StartsWith(".\\", StringComparison.Ordinal))
                                {
                                    stringUpper = stringUpper.Replace(".\\", Environment.MachineName + "\\");
                                }
                                var empty = string.Empty;
                                switch (qconfig?.dwStartType)
                                {
                                    case 0:
                                        empty = "Boot";
                                        break;
                                    case 1:
                                        empty = "System";
                                        break;
                                    case 2:
                                        empty = "Auto";
                                        var num2 = Marshal.AllocHGlobal(4095);
                                        try
                                        {
                                            if (Win32.QueryServiceConfig2(service, 3U, num2, 4095U, ref bytesNeeded) && ((Win32._SERVICE_DELAYED_AUTO_START_INFO)Marshal.PtrToStructure(num2, typeof(Win32._SERVICE_DELAYED_AUTO_START_INFO))).fDelayedAutostart)
                                            {
                                                empty += " (Delayed Start)";
                                            }
                                        }
                                        finally
                                        {
                                            Marshal.FreeHGlobal(num2);
                                        }
                                        break;
                                    case 3:
                                        empty = "Manual";
                                        var num3 = Marshal.AllocHGlobal(4095);
                                        try
                                        {
                                            if (Win32.QueryServiceConfig2(service, 8U, num3, 4095U, ref bytesNeeded) && ((Win32._SERVICE_TRIGGER_INFO)Marshal.PtrToStructure(num3, typeof(Win32._SERVICE_TRIGGER_INFO))).cTriggers > 0U)
                                            {
                                                empty += " (Trigger Start)";
                                            }
                                        }
                                        finally
                                        {
                                            Marshal.FreeHGlobal(num3);
                                        }
                                        break;
                                    case 4:
                                        empty = "Disabled";
                                        break;
                                }
                                using (var connection = ((SqliteDatabaseManager)DatabaseManager.Current).Connect())
                                {
                                    connection.Insert(
                                        "Services",
                                        (ColumnNames)"Name, Title, Account, StartMode, PathName, Description, AcceptPause, State, Error",
                                        serviceController.ServiceName,
                                        Utility.CleanSpecial(serviceController.DisplayName),
                                        stringUpper,
                                        empty,
                                        (qconfig?.lpBinaryPathName).AsString(),
                                        descriptions.GetValue(serviceController.ServiceName),
                                        serviceController.CanPauseAndContinue,
                                        serviceController.Status.ToString().Replace("Pending", " Pending"),
                                        Error.Create(exception));
                                }
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(intPtr);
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

        private static void  Schema()
        {
            using (var connection = ((SqliteDatabaseManager)DatabaseManager.Current).Connect())
            {
                connection.Schema.CreateTable(
                    "Services",
                    (string)null,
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
